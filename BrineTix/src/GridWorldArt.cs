/*
 * Builds the whole visible scene for a grid map. Build makes a root object and fills it with a
 * board, road tiles, hero slots or free-placement cells, props and endpoint markers; when the map
 * has an environment prefab it also adds that environment, its painted decor, a forest carpet and
 * detail trims. The board takes one of three routes, chosen by the environment's board style:
 * per-cell cubes or slab meshes, a painted board drawn as one atlas-textured mesh, or a kit board
 * that merges many small source meshes into a few combined meshes split by quality level. The
 * painted and kit routes share the road masks from VisualRoads, the blocked cells from DebrisCells
 * and CellHash. The kit route takes its jitter from seeded KitRandom instances, so its look
 * depends on the exact order of calls. Glow materials and ground-shade settings are static, so
 * they persist across builds and reach other code through the public helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// Every member is static. The glow materials, the quad mesh, the ground-shade values and
    /// KitMesh's caches are shared by every build made in the same session.
    /// </summary>
    public static class GridWorldArt
    {
        // atlas layout: 4 columns, 2 px inset, row 0 at the top of the sheet
        const int AtlasColumns = 4;
        const float AtlasInset = 0.001953125f; // exactly 2 px at 1024
        /// <summary>
        /// Distance below y 0 that the painted board's side rims reach; Rim uses the negative of it
        /// as the bottom of every edge quad.
        /// </summary>
        const float BoardRimDepth = 0.25f;

        /// <summary>
        /// Deterministic per-cell hash that gives each cell a stable variation: the same (x, z)
        /// always yields the same tiles, rotations and tints across builds.
        /// </summary>
        static int CellHash(int x, int z)
        {
            // Multiplication binds tighter than ^, so this is (x * 73856093) ^ (z * 19349663) ^
            // 12139, and the products wrap on overflow.
            int n = x * 73856093 ^ z * 19349663 ^ 12139;
            int m = (n ^ (n >> 13)) * 1540483477;
            // Masking with 0x7fffffff clears the sign bit, so the result is never negative and
            // callers can use % directly as an array index.
            return (m ^ (m >> 15)) & 0x7fffffff;
        }

        /// <summary>
        /// Road cells keyed by (x, z), each with its connection mask. An empty dictionary comes
        /// back when the map has no path.
        /// </summary>
        static Dictionary<(int, int), RoadConnections> VisualRoads(MapDefAsset map)
        {
            var result = new Dictionary<(int, int), RoadConnections>();
            if (map.path == null) return result;
            foreach (var road in RoadTopology.Build(map.path, map.width, map.height))
            {
                var mask = road.Value;
                // Road cells on the first and last columns gain an outward West or East bit. The
                // road then reads as leaving the board there, and Leaves reports an exit, so the
                // edge code draws a ramp instead of a rim.
                if (road.Key.x == 0) mask |= RoadConnections.West;
                if (road.Key.x == map.width - 1) mask |= RoadConnections.East;
                result[(road.Key.x, road.Key.z)] = mask;
            }
            return result;
        }

        /// <summary>
        /// Cells covered by blocking props. These get debris tiles on the painted board and rubble
        /// beds on the kit board.
        /// </summary>
        static HashSet<(int, int)> DebrisCells(MapDefAsset map)
        {
            var cells = new HashSet<(int, int)>();
            // Ids listed in kitSlabsUnderProps keep ordinary ground under them; this stays null
            // unless the environment has a board style.
            var kitSlabs = map.environmentPrefab != null && map.environmentPrefab.boardStyle != null ? map.environmentPrefab.boardStyle.kitSlabsUnderProps : null;
            if (map.props != null)
                foreach (var prop in map.props)
                {
                    var type = prop != null && map.propPalette != null ? FindPropType(map, prop.propId) : null;
                    // A prop whose type id is in the kit slab list falls outside this branch and
                    // adds nothing. Unknown types and non-blocking types are skipped inside it.
                    if (type == null || kitSlabs == null || Array.IndexOf(kitSlabs, type.id) < 0)
                    {
                        if (type == null || !type.blocksCell) continue;
                        if (type.IsPainted && !type.paintedKeepRubbleBed) continue; // painted piles draw their own footprint
                        // Prop cells come back as float positions and are rounded to whole grid
                        // coordinates to match the integer keys used elsewhere.
                        foreach (var cell in map.PropCells(prop)) cells.Add((Mathf.RoundToInt(cell.x), Mathf.RoundToInt(cell.z)));
                    }
                }
            return cells;
        }

        /// <summary>
        /// Minimal mesh accumulator for the painted board: parallel vertex, normal, UV and colour
        /// lists plus a triangle index list, all filled by Quad and turned into one Mesh by Build.
        /// </summary>
        sealed class BoardMesh
        {
            readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<Color> c = new List<Color>();
            readonly List<int> t = new List<int>();
            /// <summary>
            /// Adds four corners as two triangles (a, b, d) and (a, d, e). Corners must be given in
            /// order around the quad, and that order decides which side faces out.
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 d, Vector3 e, Vector2 ua, Vector2 ub, Vector2 ud, Vector2 ue, Color col)
            {
                var start = v.Count;
                // One flat normal for all four corners, taken from the first triangle. A
                // non-planar quad is therefore shaded as if it were flat.
                var normal = Vector3.Cross(b - a, d - a).normalized;
                v.Add(a); v.Add(b); v.Add(d); v.Add(e);
                uv.Add(ua); uv.Add(ub); uv.Add(ud); uv.Add(ue);
                for (var i = 0; i < 4; i++) { n.Add(normal); c.Add(col); }
                t.Add(start); t.Add(start + 1); t.Add(start + 2); t.Add(start); t.Add(start + 2); t.Add(start + 3);
            }
            public Mesh Build(string name)
            {
                var mesh = new Mesh { name = name };
                // Normals come from Quad, so only the bounds need recalculating.
                mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetColors(c); mesh.SetTriangles(t, 0);
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        /// <summary>
        /// Maps a point in a tile's own 0..1 square to atlas UVs, after rotating it by quarter
        /// turns. Columns run left to right, and rows run down from the top of the sheet.
        /// </summary>
        public static Vector2 TileUV(int tile, Vector2 local, int turns)
        {
            // Each step maps (x, y) to (1 - y, x). turns & 3 folds any count into 0..3, so -1 acts
            // as three steps and 5 as one.
            for (var i = 0; i < (turns & 3); i++) local = new Vector2(1f - local.y, local.x); // 90 deg step
            // Rows use the same 0.25 step as columns, so the sheet is treated as a 4x4 grid and
            // tile indexes 0..15 fall on it.
            var columns = tile % AtlasColumns;
            var row = tile / AtlasColumns;
            const float step = 0.25f; // 1 / AtlasColumns
            // Example: tile 5 is column 1, row 1, so u spans 0.25 + inset to 0.5 - inset and v
            // spans 0.5 + inset to 0.75 - inset. The inset keeps bilinear sampling off the
            // neighbouring tiles.
            return new Vector2(columns * step + AtlasInset + local.x * (step - 2f * AtlasInset),
                1f - (row + 1) * step + AtlasInset + local.y * (step - 2f * AtlasInset));
        }

        /// <summary>
        /// Draws the whole painted board into one mesh: one atlas quad per cell on top, then a rim
        /// quad or a road ramp for every cell edge on the board's border.
        /// </summary>
        static void PaintedBoard(Transform root, MapDefAsset map, ArenaBoardStyle style)
        {
            // Kit styles take over entirely and never reach the atlas path below.
            if (style.BoardKit) { KitBoard(root, map, style); return; }
            var roads = VisualRoads(map);
            var heroCells = new HashSet<(int, int)>();
            // Hero cells never get debris tiles, so a blocking prop on a hero cell still shows
            // plain slab ground.
            foreach (var cell in map.HeroCells()) heroCells.Add((Mathf.RoundToInt(cell.x), Mathf.RoundToInt(cell.z)));
            var debris = DebrisCells(map);
            // Half of the 1.25 world-unit cell size; each top quad spans ±0.625 around the cell
            // centre.
            const float half = 1.25f * 0.5f;
            var top = style.boardHeight;
            var mesh = new BoardMesh();
            for (int z = 0; z < map.height; z++)
                for (int x = 0; x < map.width; x++)
                {
                    var c = map.GridToWorld3(new Vec(x, z), 0f);
                    var hash = CellHash(x, z);
                    int tile; int turns = 0; Color tint = Color.white;
                    // Priority order is road, then debris (only off hero cells and when the style
                    // has debris tiles), then plain slab.
                    if (roads.TryGetValue((x, z), out var mask))
                        RoadTile(style, mask, (x + z) % 2 == 1, out tile, out turns);
                    else if (debris.Contains((x, z)) && !heroCells.Contains((x, z)) && style.debrisTiles != null && style.debrisTiles.Length > 0)
                    { tile = style.debrisTiles[hash % style.debrisTiles.Length]; turns = (hash / 7) % 4; }
                    else
                    {
                        // Slab choice and rotation come from fixed linear patterns rather than the
                        // hash, so neighbouring cells cycle through the list and its four
                        // orientations.
                        tile = style.slabTiles[(x * 7 + z * 3) % style.slabTiles.Length];
                        turns = (x + z * 3) % 4;
                        // The brightness is 0.92 plus up to about 0.13, taken from the hash's last
                        // three decimal digits. For example, hash % 1000 = 500 gives 0.985.
                        var brightness = 0.92f + ((hash % 1000) / 1000f) * 0.13f;
                        var accent = ((hash / 1000) % 100 / 100f - 0.5f);
                        // The accent runs from -0.5 to 0.49. Positive values warm the slab by
                        // raising red and lowering blue; negative values cool it.
                        tint = new Color(brightness * (1f + accent * 0.05f), brightness, brightness * (1f - accent * 0.06f));
                    }
                    // Corners go (-,-), (-,+), (+,+), (+,-). With Quad's cross product the normal
                    // then comes out as +y, so the top faces up.
                    var q0 = c + new Vector3(-half, top, -half);
                    var q1 = c + new Vector3(-half, top, half);
                    var q2 = c + new Vector3(half, top, half);
                    var q3 = c + new Vector3(half, top, -half);
                    mesh.Quad(q0, q1, q2, q3,
                        TileUV(tile, new Vector2(0, 0), turns), TileUV(tile, new Vector2(0, 1), turns),
                        TileUV(tile, new Vector2(1, 1), turns), TileUV(tile, new Vector2(1, 0), turns),
                        tint);
                }
            // Half the board's extent. Rim positions are measured from the origin at ±innerX and
            // ±innerZ rather than through GridToWorld3.
            var innerX = map.width * half;
            var innerZ = map.height * half;
            const float low = -BoardRimDepth;
            // Vertical quad from low to top between p0 and p1. It samples the edge tile from v
            // 0.55 up to its top, in a fixed light warm grey.
            void Rim(Vector3 p0, Vector3 p1) => mesh.Quad(
                new Vector3(p0.x, low, p0.z), new Vector3(p0.x, top, p0.z), new Vector3(p1.x, top, p1.z), new Vector3(p1.x, low, p1.z),
                TileUV(style.edgeTile, new Vector2(0f, 0.55f), 0), TileUV(style.edgeTile, new Vector2(0f, 1f), 0),
                TileUV(style.edgeTile, new Vector2(1f, 1f), 0), TileUV(style.edgeTile, new Vector2(1f, 0.55f), 0),
                new Color(0.92f, 0.9f, 0.86f));
            for (int cx = 0; cx < map.width; cx++)
            {
                var leftX = -innerX + cx * 1.25f;
                var rightX = leftX + 1.25f;
                // The south edge runs left to right and the north edge right to left. This order
                // makes each rim quad's normal point away from the board.
                if (!Leaves(roads, cx, 0, RoadConnections.South)) Rim(new Vector3(leftX, 0f, -innerZ), new Vector3(rightX, 0f, -innerZ));
                else Ramp(mesh, style, map, cx, 0, RoadConnections.South);
                if (!Leaves(roads, cx, map.height - 1, RoadConnections.North)) Rim(new Vector3(rightX, 0f, innerZ), new Vector3(leftX, 0f, innerZ));
                else Ramp(mesh, style, map, cx, map.height - 1, RoadConnections.North);
            }
            for (int cz = 0; cz < map.height; cz++)
            {
                var frontZ = -innerZ + cz * 1.25f;
                var backZ = frontZ + 1.25f;
                // The east edge runs front to back and the west edge back to front, again so that
                // the rim normals face outward.
                if (!Leaves(roads, map.width - 1, cz, RoadConnections.East)) Rim(new Vector3(innerX, 0f, frontZ), new Vector3(innerX, 0f, backZ));
                else Ramp(mesh, style, map, map.width - 1, cz, RoadConnections.East);
                if (!Leaves(roads, 0, cz, RoadConnections.West)) Rim(new Vector3(-innerX, 0f, backZ), new Vector3(-innerX, 0f, frontZ));
                else Ramp(mesh, style, map, 0, cz, RoadConnections.West);
            }
            // The road tiles from BuildPath are empty objects on painted boards, so this single
            // mesh is the only road and ground geometry drawn.
            var built = mesh.Build("Painted battlefield board");
            var holder = new GameObject("Painted board", typeof(MeshFilter), typeof(MeshRenderer));
            holder.transform.SetParent(root, false);
            holder.GetComponent<MeshFilter>().sharedMesh = built;
            var display = holder.GetComponent<MeshRenderer>();
            display.sharedMaterial = style.boardMaterial;
            // The board receives shadows but casts none. Probes are off, so it is lit only by
            // direct lights.
            display.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            display.receiveShadows = true;
            display.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            display.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            holder.AddComponent<OwnedRoadMesh>().mesh = built;
        }

        /// <summary>
        /// True only when (x, z) is a road cell whose mask contains the given side, which is how
        /// the edge code decides between a ramp and a rim.
        /// </summary>
        static bool Leaves(Dictionary<(int, int), RoadConnections> roads, int x, int z, RoadConnections side)
            => roads.TryGetValue((x, z), out var mask) && (mask & side) != 0;

        /// <summary>
        /// Picks an atlas tile and rotation for a road mask. alt switches to the alternate straight
        /// and corner tiles, which PaintedBoard sets on a checkerboard.
        /// </summary>
        static void RoadTile(ArenaBoardStyle style, RoadConnections mask, bool alt, out int tile, out int turns)
        {
            var straight = alt ? style.roadStraightTileAlt : style.roadStraightTile;
            var corner = alt ? style.roadCornerTileAlt : style.roadCornerTile;
            switch (mask)
            {
                // Each two-sided mask has its own case. Corners are the N+W corner tile rotated by
                // quarter turns: NE 1, ES 2, SW 3.
                case RoadConnections.East | RoadConnections.West: tile = straight; turns = 0; return;
                case RoadConnections.North | RoadConnections.South: tile = straight; turns = 1; return;
                case RoadConnections.North | RoadConnections.West: tile = corner; turns = 0; return;
                case RoadConnections.North | RoadConnections.East: tile = corner; turns = 1; return;
                case RoadConnections.East | RoadConnections.South: tile = corner; turns = 2; return;
                case RoadConnections.South | RoadConnections.West: tile = corner; turns = 3; return;
                // Dead ends, T-junctions and crossings fall back to a straight tile. It runs
                // east-west if any E or W bit is set, otherwise north-south; a mask of North only
                // gives turns 1.
                default: tile = straight; turns = (mask & (RoadConnections.East | RoadConnections.West)) == 0 ? 1 : 0; return;
            }
        }

        /// <summary>
        /// Sloped road strip running out beyond the board edge where a road leaves, from the board
        /// top at the crest down to y 0 at RampLength (0.9) outward.
        /// </summary>
        static void Ramp(BoardMesh mesh, ArenaBoardStyle style, MapDefAsset map, int x, int z, RoadConnections side)
        {
            // smooth slope from the board top down to the ground beyond the edge
            var c = map.GridToWorld3(new Vec(x, z), 0f);
            const float half = 1.25f * 0.5f;
            var top = style.boardHeight;
            // Any side other than East, West or North is treated as South.
            var outward = side == RoadConnections.East ? Vector3.right : side == RoadConnections.West ? Vector3.left
                : side == RoadConnections.North ? Vector3.forward : Vector3.back;
            // across is horizontal and perpendicular to outward. For East, Cross(up, right) gives
            // (0, 0, -1).
            var across = Vector3.Cross(Vector3.up, outward);
            var crest = c + outward * half;
            var floor = crest + outward * RampLength;
            var tile = style.roadStraightTile;
            // UVs sample the road straight tile by position in the cell. The coordinate along the
            // ramp is pinned to the tile's edge at the crest and pulled back to 0.3 or 0.7 at the
            // floor, stretching part of the road texture down the slope.
            Vector2 Face(Vector3 p, bool outer)
            {
                var local = p - c;
                float along = Mathf.Clamp01(local.x / 1.25f + 0.5f), lateral = Mathf.Clamp01(local.z / 1.25f + 0.5f);
                if (side == RoadConnections.East || side == RoadConnections.West)
                {
                    along = outer ? (side == RoadConnections.East ? 0.3f : 0.7f)
                        : (side == RoadConnections.East ? 1f : 0f);
                }
                else
                {
                    lateral = outer ? (side == RoadConnections.North ? 0.3f : 0.7f)
                        : (side == RoadConnections.North ? 1f : 0f);
                }
                return TileUV(tile, new Vector2(along, lateral), 0);
            }
            // Two crest corners at board height and two floor corners at the ramp foot, each
            // offset half a cell to either side.
            Vector3 inner3 = crest - across * half + Vector3.up * top,
                outer3 = floor - across * half,
                outer4 = floor + across * half,
                inner4 = crest + across * half + Vector3.up * top;
            // If the corner order would give a downward-facing quad, the two sides are swapped
            // together so the slope faces up whichever side the ramp is on.
            if (Vector3.Cross(outer3 - inner3, outer4 - inner3).y < 0f)
            {
                (inner3, inner4) = (inner4, inner3);
                (outer3, outer4) = (outer4, outer3);
            }
            mesh.Quad(inner3, outer3, outer4, inner4, Face(inner3, false), Face(outer3, true), Face(outer4, true), Face(inner4, false),
                Color.white);
        }

        /// <summary>
        /// Hero slot for painted boards: a wide low foundation mesh with a thinner platform mesh
        /// above it, both scaled from the style's pad meshes.
        /// </summary>
        static void PaintedPad(Transform root, Vector3 center, int index, ArenaBoardStyle style, bool editorPreview)
        {
            var support = MeshObject($"Slot foundation {index}", root, center + Vector3.up * 0.19f, style.padBase, style.boardMaterial);
            support.transform.localScale = new Vector3(1.16f, 0.22f, 1.16f);
            var platform = MeshObject($"Hero slot {index}", root, center + Vector3.up * 0.35f, style.padTop, style.boardMaterial);
            platform.transform.localScale = new Vector3(1.02f, 0.1f, 1.02f);
            foreach (var renderer in new[] { support.GetComponent<MeshRenderer>(), platform.GetComponent<MeshRenderer>() })
            { renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off; renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off; }
            // Colliders and tap targets are added only outside editor preview. The TapTarget id is
            // the slot index, so input can map a tap back to map.slots.
            if (!editorPreview)
            {
                platform.AddComponent<BoxCollider>();
                var target = platform.AddComponent<TapTarget>(); target.kind = "slot"; target.id = index;
            }
        }

        /// <summary>
        /// Maps (s, t) in 0..1 into the UV rectangle r, where (x, y) is one corner and (z, w) the
        /// opposite one.
        /// </summary>
        static Vector2 RectUV(Vector4 r, float s, float t) => new(Mathf.Lerp(r.x, r.z, s), Mathf.Lerp(r.y, r.w, t));
        /// <summary>
        /// Placement matrix for kit pieces: position, yaw about y with optional small tilts about x
        /// and z, and uniform scale.
        /// </summary>
        static Matrix4x4 KitTRS(Vector3 p, float yaw, float scale = 1f, float tiltX = 0f, float tiltZ = 0f)
            => Matrix4x4.TRS(p, Quaternion.Euler(tiltX, yaw, tiltZ), Vector3.one * scale);
        /// <summary>
        /// True for a non-null array with at least one element; it guards every random pick from a
        /// style's mesh lists.
        /// </summary>
        static bool Has<T>(T[] items) => items != null && items.Length > 0;

        /// <summary>
        /// Accumulates many transformed copies of small source meshes, plus hand-built quads, into
        /// one combined mesh. uv2 carries per-vertex sway and stone data for the kit material.
        /// </summary>
        sealed class KitMesh
        {
            readonly List<Vector3> v = new(), n = new();
            readonly List<Vector2> uv = new();
            readonly List<Color> c = new();
            readonly List<int> t = new();
            readonly List<Vector2> sway = new();   // uv2: x = height weight (roots fixed), y = rim stone mark
            /// <summary>
            /// Triangle count of what has been added so far.
            /// </summary>
            public int Triangles => t.Count / 3;
            // source mesh data is cached per mesh; grass meshes get a sway weight, rim meshes a stone mark
            static readonly System.Collections.Generic.Dictionary<UnityEngine.Mesh,
                (Vector3[] v, Vector3[] n, Vector2[] uv, Color[] c, int[] t)> cache = new();
            /// <summary>
            /// The grass and rim sets are static and only grow, so a mesh registered by any style
            /// keeps its marking in later builds.
            /// </summary>
            static readonly System.Collections.Generic.HashSet<UnityEngine.Mesh> grass = new();
            static readonly System.Collections.Generic.HashSet<UnityEngine.Mesh> rims = new();
            /// <summary>
            /// Marks tufts, sprigs, dead grass and flowers as grass and the kitRim meshes as rim
            /// stone. It has to run before those meshes are added, because Add checks the sets at
            /// that moment.
            /// </summary>
            public static void RegisterGrass(ArenaBoardStyle style)
            {
                foreach (var meshes in new[] { style.kitTufts, style.kitSprigs, style.kitDead, style.kitFlowers })
                    if (meshes != null) foreach (var mesh in meshes) if (mesh) grass.Add(mesh);
                if (style.kitRim != null) foreach (var mesh in style.kitRim) if (mesh) rims.Add(mesh);
            }

            /// <summary>
            /// Appends mesh transformed by m. Positions and normals go through the matrix, colours
            /// are multiplied by tint, and triangle indexes are offset by the current vertex count.
            /// </summary>
            public void Add(Mesh mesh, Matrix4x4 m, Color tint)
            {
                if (!mesh) return;
                // Mesh.vertices and the other array getters return new copies, so each source
                // mesh's arrays are read once and reused from the cache.
                if (!cache.TryGetValue(mesh, out var data) || data.v == null)
                {
                    var colors = mesh.colors;
                    // Vertex colours are kept only when there is one per vertex; otherwise the
                    // tint alone colours the copy.
                    data = (mesh.vertices, mesh.normals, mesh.uv,
                        colors.Length == mesh.vertexCount ? colors : null, mesh.triangles);
                    cache[mesh] = data;
                }
                var start = v.Count;
                var grassy = grass.Contains(mesh);
                float stone = rims.Contains(mesh) ? 1f : 0f;
                float low = 0f, height = 0f;
                // vertical scale of the placement, for the world-space grass height
                var worldScale = m.MultiplyVector(Vector3.up).magnitude;
                if (grassy)
                {
                    // For grass, the mesh's own vertical bounds define root (0) and tip (1). The
                    // 1e-4 floor keeps the division below from hitting zero on a flat mesh.
                    var bounds = mesh.bounds;
                    low = bounds.min.y;
                    height = Mathf.Max(bounds.max.y, low + 1e-4f);
                }
                for (var i = 0; i < data.v.Length; i++)
                {
                    v.Add(m.MultiplyPoint3x4(data.v[i]));
                    // Normals pass through the full matrix and are renormalized. A mesh without
                    // matching normals gets straight-up normals instead.
                    n.Add(data.n.Length == data.v.Length ? m.MultiplyVector(data.n[i]).normalized : Vector3.up);
                    uv.Add(data.uv.Length == data.v.Length ? data.uv[i] : Vector2.zero);
                    c.Add(data.c != null ? data.c[i] * tint : tint);
                    // The sway weight uses height above the root in the mesh's own bounds and the
                    // placement's world height. For example, a tuft 0.2 tall placed at scale 1.25
                    // is 0.25 high in the world, and a vertex at y 0.1 sits at 0.5 of it.
                    sway.Add(new Vector2(grassy ? ArenaWind.GrassWeight((data.v[i].y - low) / (height - low), (height - low) * worldScale) : 0f, stone));
                }
                // Source indexes are shifted by start so they point at this copy's vertices.
                for (var i = 0; i < data.t.Length; i++) t.Add(start + data.t[i]);
            }
            /// <summary>
            /// Same quad layout as BoardMesh.Quad. Four zero entries keep the uv2 list the same
            /// length as the vertex list.
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 d, Vector3 e, Vector2 ua, Vector2 ub, Vector2 ud, Vector2 ue, Color col)
            {
                var s = v.Count;
                var normal = Vector3.Cross(b - a, d - a).normalized;
                v.Add(a); v.Add(b); v.Add(d); v.Add(e);
                uv.Add(ua); uv.Add(ub); uv.Add(ud); uv.Add(ue);
                for (var i = 0; i < 4; i++) sway.Add(Vector2.zero);
                for (var i = 0; i < 4; i++) { n.Add(normal); c.Add(col); }
                t.Add(s); t.Add(s + 1); t.Add(s + 2); t.Add(s); t.Add(s + 2); t.Add(s + 3);
            }
            /// <summary>
            /// Per-corner colours: the first corner keeps ca from the plain Quad call, and the
            /// other three are overwritten in place.
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 d, Vector3 e, Vector2 ua, Vector2 ub, Vector2 ud, Vector2 ue, Color ca, Color cb, Color cd, Color ce)
            {
                var first = c.Count;
                Quad(a, b, d, e, ua, ub, ud, ue, ca);
                c[first + 1] = cb; c[first + 2] = cd; c[first + 3] = ce;
            }
            /// <summary>
            /// Returns null when nothing was added; callers check the result before adding
            /// components.
            /// </summary>
            public GameObject Build(string name, Transform root, Material material)
            {
                if (t.Count == 0) return null;
                var mesh = new Mesh { name = name };
                // Past 65535 vertices a 16-bit index buffer cannot address every vertex, so the
                // mesh switches to 32-bit indexes.
                if (v.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetUVs(1, sway); mesh.SetColors(c); mesh.SetTriangles(t, 0);
                mesh.RecalculateBounds();
                var holder = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
                holder.transform.SetParent(root, false);
                holder.GetComponent<MeshFilter>().sharedMesh = mesh;
                var display = holder.GetComponent<MeshRenderer>();
                display.sharedMaterial = material;
                display.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                display.receiveShadows = true;
                display.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                display.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                holder.AddComponent<OwnedRoadMesh>().mesh = mesh;
                return holder;
            }
        }

        // same look every session, independent of any global random state
        sealed class KitRandom
        {
            /// <summary>
            /// xorshift32 state; it must stay non-zero.
            /// </summary>
            uint state;
            /// <summary>
            /// The seed is multiplied by a fixed odd constant and another is added, wrapping
            /// unchecked. A zero result is replaced by 1, because a xorshift generator at zero
            /// returns zero forever.
            /// </summary>
            public KitRandom(int seed) { state = unchecked((uint)(seed * (int)0x9e3779b1 + (int)0x9e3779b9)); if (state == 0) state = 1; }
            /// <summary>
            /// One xorshift32 step with shifts 13, 17 and 5. The low 24 bits divided by 2^24 give a
            /// value in [0, 1) that float rounding cannot push to 1.
            /// </summary>
            public float Value() { state ^= state << 13; state ^= state >> 17; state ^= state << 5; return (state & 0xffffff) / 16777216f; }
            public float Range(float a, float b) => a + (b - a) * Value();
            /// <summary>
            /// Clamped to n - 1 so the result is a valid index for n of 1 or more. An n of 0 yields
            /// -1, so each Pick call in this class sits behind a Has check.
            /// </summary>
            public int Next(int n) => Mathf.Min(n - 1, (int)(Value() * n));
            public T Pick<T>(T[] items) => items[Next(items.Length)];
        }

        /// <summary>
        /// Kit heights above y 0: slab base 0.025, grass seam 0.03, road dirt 0.1, rubble bed 0.11.
        /// Road dirt sits above the ground, and rubble sits above both.
        /// </summary>
        const float KitSeamY = 0.03f, KitDirtY = 0.100f, KitRubbleY = 0.110f, KitSlabBase = 0.025f;
        /// <summary>
        /// The board-edge lip slopes down by KitLipDrop over KitLipWidth outward from the edge.
        /// </summary>
        const float KitLipDrop = 0.09f;
        const float KitLipWidth = 0.16f;
        const float RampLength = 0.9f;
        /// <summary>
        /// Kerb stones sit this far inside the cell edge they line.
        /// </summary>
        const float KitKerbInset = 0.1f;
        const RoadConnections KitN = RoadConnections.North, KitE = RoadConnections.East;
        const RoadConnections KitS = RoadConnections.South, KitW = RoadConnections.West;

        /// <summary>
        /// Free-placement cells and their highlight plates are named with these prefixes plus the
        /// hero-cell index, so other code can find them by name.
        /// </summary>
        public const string FreeCellPrefix = "Hero cell ";
        public const string CellHighlightPrefix = "Cell highlight ";

        /// <summary>
        /// Anything other than West, East or North maps to back (south).
        /// </summary>
        static Vector3 KitDir(RoadConnections side)
            => side == KitW ? Vector3.left : side == KitE ? Vector3.right : side == KitN ? Vector3.forward : Vector3.back;

        // cells whose ground is replaced by a stream prop
        static HashSet<(int, int)> BareCells(MapDefAsset map)
        {
            // Returns an empty set when the map has no props or no palette, so every cell keeps
            // its ground.
            var cells = new HashSet<(int, int)>();
            if (map.props == null || map.propPalette == null) return cells;
            foreach (var prop in map.props)
            {
                var type = prop != null ? FindPropType(map, prop.propId) : null;
                ArenaStream stream;
                // Only props whose prefab carries an ArenaStream with replacesBoardCells set
                // count; other props leave the ground alone.
                if (type == null || type.prefab == null || !type.prefab.TryGetComponent(out stream) || !stream.replacesBoardCells) continue;
                foreach (var cell in map.PropCells(prop)) cells.Add((Mathf.RoundToInt(cell.x), Mathf.RoundToInt(cell.z)));
            }
            return cells;
        }

        /// <summary>
        /// Flat square ground quad at height y. It is sampled from one tile of a period x period
        /// split of the UV rect r, optionally shrunk by inset on every side.
        /// </summary>
        static void KitGround(KitMesh m, Vector4 r, Vector3 centre, float half, float y,
            int period, int qx, int qz, float inset = 0f)
        {
            // (qx,qz) picks a quadrant UV rect in 2x2 tilings; 1x1 tilings pass (0,0)
            var u0 = qx / (float)period; var v0 = qz / (float)period;
            var u1 = u0 + 1f / period; var v1 = v0 + 1f / period;
            // The UV margin matches the world inset so the texture keeps its scale. For example,
            // an inset of 0.07 on a 1.25 cell with period 1 trims 0.056 of the rect on each side.
            var du = inset / (2f * half) / period;
            // Same corner order as the painted board's cells, so the quad faces up.
            var c0 = centre + new Vector3(-half + inset, y, -half + inset);
            var c1 = centre + new Vector3(-half + inset, y, half - inset);
            var c2 = centre + new Vector3(half - inset, y, half - inset);
            var c3 = centre + new Vector3(half - inset, y, -half + inset);
            m.Quad(c0, c1, c2, c3, RectUV(r, u0 + du, v0 + du), RectUV(r, u0 + du, v1 - du),
                RectUV(r, u1 - du, v1 - du), RectUV(r, u1 - du, v0 + du), Color.white);
        }

        // a blocked cell: a raised rubble bed with a darker sloping skirt and one rubble piece on top
        static void KitRubbleBed(KitMesh m, ArenaBoardStyle style, Vector3 centre, float half,
            KitRandom rng)
        {
            // Bed top at KitRubbleY, inset 0.07. Its skirt rises from seam height at inset 0.01,
            // so it slopes slightly inward as it climbs.
            var r = style.kitRubbleUV;
            Vector3 P(float sx, float sz, float k, float y)  // corner point: sign per axis, k inset, y height
                => centre + new Vector3(sx * (half - k), y, sz * (half - k));
            // Maps a corner with the same inset into the rubble rect, so the skirt's texture lines
            // up with the bed top.
            Vector2 U(float sx, float sz, float k) => RectUV(r, 0.5f + sx * 0.5f * (1f - k / half), 0.5f + sz * 0.5f * (1f - k / half));
            KitGround(m, r, centre, half, KitRubbleY, 1, 0, 0, 0.07f);
            // shaded skirt from the seam level up to the bed
            var skirt = new Color(0.82f, 0.80f, 0.78f);
            // Corners in order around the cell; each skirt quad joins corner i to corner i + 1.
            var perimeter = new (float, float)[] { (-1, -1), (-1, 1), (1, 1), (1, -1) };
            for (var i = 0; i < 4; i++)
            {
                var a = perimeter[i];
                var b = perimeter[(i + 1) % 4];
                m.Quad(P(a.Item1, a.Item2, 0.01f, KitSeamY), P(a.Item1, a.Item2, 0.07f, KitRubbleY),
                    P(b.Item1, b.Item2, 0.07f, KitRubbleY), P(b.Item1, b.Item2, 0.01f, KitSeamY),
                    U(a.Item1, a.Item2, 0.01f), U(a.Item1, a.Item2, 0.07f), U(b.Item1, b.Item2, 0.07f), U(b.Item1, b.Item2, 0.01f), skirt);
            }
            // One rubble piece per bed, turned by a random quarter turn; the Next(4) draw happens
            // only when the style has rubble meshes.
            if (Has(style.kitRubble)) m.Add(rng.Pick(style.kitRubble), KitTRS(centre + Vector3.up * KitRubbleY, rng.Next(4) * 90), Color.white);
        }

        /// <summary>
        /// Quad from a bottom height up to top at p0 and top1 at p1, so a sloped top is possible.
        /// It uses only the lowest 15% of the UV rect and a slightly warm shade.
        /// </summary>
        static void KitSkirt(KitMesh m, Vector4 uv, Vector3 p0, Vector3 p1, Vector3 outward,
            float top, float bottom, float top1 = float.NaN, float shade = 0.72f)
        {
            if (float.IsNaN(top1)) top1 = top;
            // Endpoints are swapped when needed so that Cross(up, p1 - p0) points along outward,
            // which keeps the quad facing out.
            if (Vector3.Dot(Vector3.Cross(Vector3.up, p1 - p0), outward) < 0f)
            {
                var sp = p0; p0 = p1; p1 = sp;
                // heights travel with the endpoints, or a flipped slope (the ramps') would drape the wrong way round
                var st = top; top = top1; top1 = st;
            }
            // Green and blue are scaled down a little from the shade, warming the grey.
            var skirt = new Color(shade, shade * 0.97f, shade * 0.93f);
            var q0 = new Vector3(p0.x, bottom, p0.z);
            var q1 = new Vector3(p0.x, top, p0.z);
            var q2 = new Vector3(p1.x, top1, p1.z);
            var q3 = new Vector3(p1.x, bottom, p1.z);
            m.Quad(q0, q1, q2, q3, RectUV(uv, 0f, 0f), RectUV(uv, 0f, 0.15f), RectUV(uv, 1f, 0.15f),
                RectUV(uv, 1f, 0f), skirt);
        }

        /// <summary>
        /// Lays a row of cobble stones centred on mid along the direction along, with length total
        /// spread. A count of 0 derives the number of stones from the length; slope raises each
        /// stone by its offset times slope.
        /// </summary>
        static void KitKerb(KitMesh m, ArenaBoardStyle style, Vector3 mid, Vector3 along,
            float length, float y, KitRandom rng, int count = 0, float slope = 0f)
        {
            var scale = style.kitKerbScale > 0f ? style.kitKerbScale : 1f;
            // Default spacing is about 0.235 per stone at scale 1. For example, a 1.25 side gives
            // round(5.32) = 5 stones.
            if (count <= 0) count = Mathf.Max(1, Mathf.RoundToInt(length / (0.235f * scale)));
            for (int i = 0; i < count; i++)
            {
                var t = ((i + 0.5f) / count - 0.5f) * length;  // the kerb reads as one line of hewn stone
                // Cross(along, up) is horizontal and perpendicular to the row, so stones wander
                // ±0.01 sideways and ±0.012 along it.
                var p = mid + along * (t + rng.Range(-0.012f, 0.012f)) + Vector3.Cross(along, Vector3.up) * rng.Range(-0.01f, 0.01f);
                p.y = y + t * slope + rng.Range(-0.008f, 0.006f);
                // atan2(x, z) is the row's heading about y. Adding 90 degrees lays each stone's
                // local x axis along the row, with up to 14 degrees of wobble.
                var yaw = Mathf.Atan2(along.x, along.z) * Mathf.Rad2Deg + 90f + rng.Range(-14f, 14f);
                // Multiplying Color.white by a scalar scales alpha as well, so alpha is set back
                // to 1.
                Color tint = Color.white * rng.Range(0.88f, 1.06f); tint.a = 1f;
                // small noisy tilts so the stones never line up
                m.Add(style.kitCobbles[rng.Next(style.kitCobbles.Length)],
                    KitTRS(p, yaw, rng.Range(0.88f, 1.1f) * scale, rng.Range(-4f, 4f), rng.Range(-4f, 4f)), tint);
            }
        }

        // the board's outer edge: ramps where roads leave, otherwise a lip or a stone course, with
        // tufts, pebbles and flowers along it and some bushes and rocks outside the corners
        static void KitBoardEdge(KitMesh core, KitMesh detail, KitMesh extra, ArenaBoardStyle style,
            MapDefAsset map, Dictionary<(int, int), RoadConnections> roads, KitRandom rng)
        {
            // Edge geometry is laid out around the origin, with the board spanning ±innerX by
            // ±innerZ in cells of 1.25.
            const float size = 1.25f;
            const float half = size * 0.5f;
            var innerX = map.width * half;
            var innerZ = map.height * half;
            var r = style.kitEdgeUV;
            var rim = Has(style.kitRim);
            // Example: kitRimBlock 0.3 and no width set gives rimWidth 0.3. rimOffset is then at
            // least 0.16; a corner radius of 0.5 gives cut 0.34. Without rim meshes all four
            // values are 0.
            float rimBlock = rim ? Mathf.Max(0.05f, style.kitRimBlock) : 0f;
            float rimWidth = rim ? (style.kitRimWidth > 0 ? style.kitRimWidth : rimBlock) : 0f;
            // the stone course stands outside the board edge
            float rimOffset = rim ? Mathf.Max(rimWidth * 0.5f + 0.01f, style.kitRimOffset) : 0f;
            // one radius governs the corner arc of both the apron and the stones
            float cornerRadius = rim ? Mathf.Max(rimOffset, style.kitRimCornerRadius) : 0f;
            // straight courses stop where the corner arc begins
            float cut = cornerRadius - rimOffset;
            const float lipDrop = KitLipDrop;
            const float lipWidth = KitLipWidth;

            // Sloped strip from the board edge at seam height out by lipWidth and down by lipDrop,
            // sampled from the top 13% of the edge UV rect.
            void Lip(Vector3 p0, Vector3 p1)
            {
                var at = p0; var bt = p1;
                // KitEdgeSegment's callers pass each edge in a direction for which -Cross(up,
                // direction) points away from the board: the south edge right to left, north left
                // to right, east back to front, west front to back.
                var outward = -Vector3.Cross(Vector3.up, (bt - at).normalized);
                var ot = at + Vector3.up * KitSeamY;
                var nt = bt + Vector3.up * KitSeamY;
                var oB = at + outward * lipWidth + Vector3.up * (KitSeamY - lipDrop);
                var nB = bt + outward * lipWidth + Vector3.up * (KitSeamY - lipDrop);
                // If the strip would face down, its ends are swapped so it faces up.
                if (Vector3.Cross(oB - ot, nB - ot).y < 0f) { (ot, nt) = (nt, ot); (oB, nB) = (nB, oB); }
                core.Quad(ot, oB, nB, nt, RectUV(r, 0f, 1f), RectUV(r, 0f, 0.87f), RectUV(r, 1f, 0.87f), RectUV(r, 1f, 1f), new Color(0.8f, 0.78f, 0.76f));
            }

            // Walks along an edge in random steps of lipWidth to 0.3, starting 0 to 0.2 in. At
            // each stop it places a tuft in detail and may add a pebble to detail and a second
            // tuft or a flower to extra.
            void Dress(Vector3 p0, Vector3 p1)
            {
                var along = (p1 - p0).normalized;
                var length = (p1 - p0).magnitude;
                var togap = -Vector3.Cross(Vector3.up, along);
                var t = rng.Range(0f, 0.2f);
                while (t < length)
                {
                    var spot = p0 + along * t + togap * rng.Range(-0.05f, 0.1f);
                    spot.y = 0.01f;
                    if (Has(style.kitTufts)) detail.Add(rng.Pick(style.kitTufts),
                        KitTRS(spot, rng.Range(0f, 360f), rng.Range(0.85f, 1.25f)), Color.white);
                    // The chance roll is drawn before the Has check, so it consumes a random value
                    // even for styles without pebbles; the same holds for the extra-tuft and
                    // flower rolls below.
                    if (rng.Value() < 0.3f && Has(style.kitPebbles)) detail.Add(rng.Pick(style.kitPebbles),
                        KitTRS(spot + togap * rng.Range(0.05f, 0.25f) + along * rng.Range(-0.1f, 0.1f) + Vector3.down * KitSeamY,
                            rng.Range(0f, 360f), rng.Range(0.9f, 1.5f)), Color.white);
                    // a second tuft further out
                    if (rng.Value() < 0.35f && Has(style.kitTufts)) extra.Add(rng.Pick(style.kitTufts),
                        KitTRS(spot + togap * rng.Range(0.1f, 0.3f) + Vector3.down * 0.04f,
                            rng.Range(0f, 360f), rng.Range(0.8f, 1.1f)), Color.white);
                    // the occasional flower
                    if (rng.Value() < 0.06f && Has(style.kitFlowers)) extra.Add(rng.Pick(style.kitFlowers),
                        KitTRS(spot + togap * rng.Range(0.15f, 0.35f) + Vector3.down * 0.04f,
                            rng.Range(0f, 360f)), Color.white);
                    t += rng.Range(lipWidth, 0.3f);
                }
            }

            // Per-cell edge piece: a ramp where the road leaves, a lip without rim meshes,
            // otherwise a stone course with its apron. Dressing runs just outside whatever was
            // built.
            void KitEdgeSegment(int x, int z, RoadConnections side, Vector3 p0, Vector3 p1)
            {
                if (Leaves(roads, x, z, side))
                    KitRamp(core, style, map, x, z, side, rng);
                else if (!rim)
                { Lip(p0, p1); Dress(p0, p1); }
                else
                {
                    var outward = -Vector3.Cross(Vector3.up, (p1 - p0).normalized);
                    Rim(p0, p1, outward);
                    // Dressing moves past the stone course by its offset plus half its width plus
                    // 0.02, so tufts do not grow through the stones.
                    Dress(p0 + outward * (rimOffset + rimWidth * 0.5f + 0.02f), p1 + outward * (rimOffset + rimWidth * 0.5f + 0.02f));
                }
            }

            // True only at the four board corners, where |x| equals innerX and |z| equals innerZ
            // to within 0.001.
            bool AtCorner(Vector3 q) => Mathf.Abs(Mathf.Abs(q.x) - innerX) < 0.001f && Mathf.Abs(Mathf.Abs(q.z) - innerZ) < 0.001f;
            // ground tile UVs from the world position, so the apron tiles seam-free with the board
            Vector2 ApronUV(Vector3 q, Vector3 reference)
            {
                // The apron takes the seam texture as if it lay in the grid cell that holds
                // reference, clamped to 0..1. For example, with innerX 5 and reference.x 5.1,
                // floor(8.08) = 8, so q.x 5 gives u 0 and q.x 5.16 gives about 0.13.
                var u = (q.x + innerX) / size - Mathf.Floor((reference.x + innerX) / size);
                var v = (q.z + innerZ) / size - Mathf.Floor((reference.z + innerZ) / size);
                return RectUV(style.kitSeamUV, Mathf.Clamp01(u), Mathf.Clamp01(v));
            }
            // Emits one triangle as a degenerate quad (c repeated), swapping b and c first if
            // needed so it faces up.
            void ApronTri(Vector3 a, Vector3 b, Vector3 c, Vector3 reference)
            {
                if (Vector3.Cross(b - a, c - a).y < 0f) (b, c) = (c, b);
                core.Quad(a, b, c, c, ApronUV(a, reference), ApronUV(b, reference), ApronUV(c, reference), ApronUV(c, reference), Color.white);
            }

            // Straight stone course along one edge segment: an apron strip from the board edge out
            // to the course, then blocks that fill the segment end to end.
            void Rim(Vector3 p0, Vector3 p1, Vector3 outward)
            {
                var along = (p1 - p0).normalized;
                // At a board corner the segment gives up cut to the corner arc, so the straight
                // course ends where RimCorner's arc begins.
                if (AtCorner(p0)) p0 += along * cut;
                if (AtCorner(p1)) p1 -= along * cut;
                var seam = (p1 - p0).magnitude;
                const float above = 0.008f + 0.018f;  // the apron stands just above the carpet
                var iL = p0 + Vector3.up * above;
                var iR = p1 + Vector3.up * above;
                var oL = iL + outward * rimOffset;
                var oR = iR + outward * rimOffset;
                // the apron as two triangles, both mapped from the same reference cell
                var apronMid = (iL + oR) * 0.5f;
                ApronTri(iL, iR, oR, apronMid);
                ApronTri(iL, oR, oL, apronMid);
                // one course over the whole seam, sometimes one block short
                var count = Mathf.Max(1, Mathf.RoundToInt(seam / rimBlock) - (rng.Value() < 0.35f ? 1 : 0));
                // block widths jitter as ratios and are normalized to fill the seam
                float[] w = new float[count];
                // The jittered weights sum to wsum; each block gets its share of the seam.
                float wsum = 0f;
                for (var i = 0; i < count; i++) { w[i] = rng.Range(0.8f, 1.2f); wsum += w[i]; }
                // A negative gap makes neighbouring blocks overlap by 0.012 rather than leave a
                // crack.
                var gap = -0.012f;
                var cursor = 0f;
                for (var i = 0; i < count; i++)
                {
                    // The lengths sum to seam + 0.012 × count while the cursor advances by length
                    // - 0.012, so the course spans the seam exactly. For example, a seam of 1.25
                    // with four equal blocks gives each a length of about 0.3245.
                    var len = (seam - gap * count) * w[i] / wsum;
                    var mid = p0 + along * (cursor + gap * 0.5f + len * 0.5f) + outward * rimOffset;
                    cursor += len + gap;
                    // Stones are placed at y 0 and RimStone lifts them to the style's rim base
                    // height.
                    RimStone(rng.Pick(style.kitRim), new Vector3(mid.x, 0f, mid.z), along, len, rimWidth * rng.Range(0.92f, 1.04f), rng.Range(0.8f, 0.96f));
                }
            }

            // Scales the source stone so its native x extent becomes length and its z extent
            // becomes width; height is applied as a raw y scale factor.
            void RimStone(Mesh mesh, Vector3 p, Vector3 along, float length, float width, float height)
            {
                var nativeSize = mesh.bounds.size;
                // Yaw atan2(-z, x) turns the mesh's local x axis onto along. A random half turn
                // and ±2.5 degrees then vary the blocks.
                var yaw = Mathf.Atan2(-along.z, along.x) * Mathf.Rad2Deg + (rng.Value() < 0.5f ? 180 : 0) + rng.Range(-2.5f, 2.5f);
                Color tint = Color.white * rng.Range(0.94f, 1.08f); tint.a = 1f;
                core.Add(mesh, Matrix4x4.TRS(p + Vector3.up * (style.kitRimBaseY + rng.Range(-0.006f, 0.004f)),
                    Quaternion.Euler(0f, yaw, 0f), new Vector3(length / Mathf.Max(0.01f, nativeSize.x), height, width / Mathf.Max(0.01f, nativeSize.z))), tint);
            }
            // each corner gets an apron fan and a course of stones along its arc
            void RimCorner(float sx, float sz)
            {
                // The arc centre sits cut in from the corner on both axes. The arc radius, cut +
                // rimOffset, therefore ends exactly at the straight courses' outward offset.
                var centre = new Vector3(sx * (innerX - cut), 0f, sz * (innerZ - cut));
                Vector3 At(float a, float p) => centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * p;
                // a0 points outward along x and a1 outward along z, so the arc sweeps the quarter
                // turn around the outer corner.
                var a0 = sx > 0f ? 0f : Mathf.PI;
                var a1 = sz > 0f ? Mathf.PI * 0.5f : -Mathf.PI * 0.5f;
                // The two angles are brought within π of each other. For sx = sz = -1, a0 is π and
                // a1 is -π/2, which becomes 3π/2, so the sweep runs π to 3π/2 rather than three
                // quarters of the way round.
                if (a1 - a0 > Mathf.PI) a1 -= 2f * Mathf.PI;
                else if (a0 - a1 > Mathf.PI) a1 += 2f * Mathf.PI;
                // the apron out to the arc
                var middle = centre + new Vector3(sx, 0f, sz) * (cornerRadius * 0.5f);
                const int segments = 6;
                for (var i = 0; i < segments; i++)
                {
                    var t0 = Mathf.Lerp(a0, a1, i / (float)segments);
                    var t1 = Mathf.Lerp(a0, a1, (i + 1) / (float)segments);
                    var lift = Vector3.up * (0.008f + 0.018f);  // same height as the straight apron
                    // Six fan triangles from the centre out to the arc.
                    ApronTri(centre + lift, At(t0, cornerRadius) + lift, At(t1, cornerRadius) + lift, middle);
                }
                // stones lie along the arc's tangent
                var seam = Mathf.Abs(a1 - a0) * cornerRadius;
                var arcCount = Mathf.Max(1, Mathf.RoundToInt(seam / rimBlock));
                for (var i = 0; i < arcCount; i++)
                {
                    var t = Mathf.Lerp(a0, a1, (i + 0.5f) / arcCount);
                    // (-sin t, 0, cos t) is the arc's tangent at t, so each stone lies across its
                    // own stretch of the curve.
                    var tick = new Vector3(-Mathf.Sin(t), 0f, Mathf.Cos(t));
                    // Each arc stone is 0.012 longer than its share of the arc so neighbours
                    // overlap.
                    RimStone(rng.Pick(style.kitRim), At(t, cornerRadius), tick, seam / arcCount + 0.012f, rimWidth * rng.Range(0.92f, 1f), rng.Range(0.8f, 0.96f));
                }
            }
            // Every border cell gets one segment on each board side it touches; corner cells get
            // two.
            for (int cx = 0; cx < map.width; cx++)
            {
                var leftX = -innerX + cx * size;
                var rightX = leftX + size;
                KitEdgeSegment(cx, 0, RoadConnections.South, new Vector3(rightX, 0f, -innerZ), new Vector3(leftX, 0f, -innerZ));
                KitEdgeSegment(cx, map.height - 1, RoadConnections.North, new Vector3(leftX, 0f, innerZ), new Vector3(rightX, 0f, innerZ));
            }
            for (int cz = 0; cz < map.height; cz++)
            {
                var frontZ = -innerZ + cz * size;
                var backZ = frontZ + size;
                KitEdgeSegment(map.width - 1, cz, RoadConnections.East, new Vector3(innerX, 0f, backZ), new Vector3(innerX, 0f, frontZ));
                KitEdgeSegment(0, cz, RoadConnections.West, new Vector3(-innerX, 0f, frontZ), new Vector3(-innerX, 0f, backZ));
            }
            // Corner arcs are drawn only with rim stones; the lip path leaves the corners as the
            // straight lips meet them.
            if (rim)
                foreach (var corner in new[] { (-1f, -1f), (-1f, 1f), (1f, 1f), (1f, -1f) })
                    RimCorner(corner.Item1, corner.Item2);
            // foliage outside the board, only without a forest carpet, pushed past the stone course if there is one
            Vector3[] spots =
            {
                new(-innerX - 0.45f, 0f, -innerZ - 0.30f), new(innerX + 0.5f, 0f, -innerZ - 0.35f),
                new(-innerX - 0.50f, 0f, innerZ + 0.30f), new(innerX + 0.35f, 0f, innerZ + 0.45f),
                new(-innerX * 0.35f, 0f, -innerZ - 0.45f), new(innerX * 0.45f, 0f, -innerZ - 0.50f),
                new(-innerX * 0.20f, 0f, innerZ + 0.45f), new(innerX * 0.60f, 0f, innerZ + 0.4f)
            };
            // The loop never runs when the style has a forest carpet, so the foliage around the
            // board is skipped entirely.
            for (int i = 0; i < spots.Length && !style.forestCarpet; i++)
            {
                Vector3 s = spots[i] + new Vector3(rng.Range(-1f, 1f) * 0.15f, -0.03f, rng.Range(-1f, 1f) * 0.1f);
                if (rim)
                {
                    float past = rimOffset + rimWidth * 0.5f;
                    // Past the stone course, spots that lie beyond the board's x extent also move
                    // outward in x, while every spot moves outward in z.
                    s += new Vector3(Mathf.Sign(spots[i].x) * (Mathf.Abs(spots[i].x) > innerX ? past : 0f), 0f,
                        Mathf.Sign(spots[i].z) * past);
                }
                // Even spots get a bush and odd spots a rock. An even spot falls back to a rock
                // when the style has no bushes.
                if (i % 2 == 0 && Has(style.kitBushes)) detail.Add(rng.Pick(style.kitBushes), KitTRS(s, rng.Range(0f, 360f), rng.Range(0.8f, 1.1f)), Color.white);
                else if (Has(style.kitRocks)) detail.Add(rng.Pick(style.kitRocks), KitTRS(s, rng.Range(0f, 360f), rng.Range(0.8f, 1.2f)), Color.white);
                if (Has(style.kitTufts))
                    for (int g = 0; g < 3; g++)
                        detail.Add(rng.Pick(style.kitTufts), KitTRS(s + new Vector3(rng.Range(-1f, 1f) * 0.35f, 0f, rng.Range(-1f, 1f) * 0.3f),
                            rng.Range(0f, 360f)), Color.white);
            }
        }

        // a ramp where a road leaves the board: a dirt band sloping down from the road surface,
        // kerbed along its sides, or skirted when the style has no kerbs
        static void KitRamp(KitMesh m, ArenaBoardStyle style, MapDefAsset map, int x, int z, RoadConnections side, KitRandom rng)
        {
            // The landing at -0.04 sits just below y 0, so the ramp foot tucks under the
            // surrounding ground.
            const float half = 1.25f * 0.5f;
            const float landing = -0.04f;
            // The drop per unit of run: (-0.04 - 0.1) / 0.9, about -0.156.
            const float slope = (landing - KitDirtY) / RampLength;
            var c = map.GridToWorld3(new Vec(x, z), 0f);
            var outward = KitDir(side);
            var across = Vector3.Cross(Vector3.up, outward);
            var crest = c + outward * half;
            var floor = crest + outward * RampLength;
            // The crest corners sit at road dirt height on the board edge and the floor corners at
            // landing height RampLength further out.
            var inner0 = crest - across * half + Vector3.up * KitDirtY;
            var inner1 = floor - across * half + Vector3.up * landing;
            var outer1 = floor + across * half + Vector3.up * landing;
            var outer0 = crest + across * half + Vector3.up * KitDirtY;
            // the dirt tiling continues from the cell beyond the edge
            var ox = x + Mathf.RoundToInt(outward.x);
            var oz = z + Mathf.RoundToInt(outward.z);
            var outside = c + outward * 1.25f;
            // UVs continue the 2x2 dirt tiling into the cell beyond the edge. At x = 0 the west
            // neighbour is -1, and -1 & 1 is 1, so the parity still alternates correctly.
            Vector2 U(Vector3 p)
            {
                var local = p - outside;
                var u = Mathf.Clamp01(local.x / 1.25f + 0.5f);
                var v = Mathf.Clamp01(local.z / 1.25f + 0.5f);
                return RectUV(style.kitDirtUV, ((ox & 1) + u) * 0.5f, ((oz & 1) + v) * 0.5f);
            }
            // Both sides are swapped together if the slope would face down.
            if (Vector3.Cross(inner1 - inner0, outer1 - inner0).y < 0f)
            { (inner0, outer0) = (outer0, inner0); (inner1, outer1) = (outer1, inner1); }
            m.Quad(inner0, inner1, outer1, outer0, U(inner0), U(inner1), U(outer1), U(outer0), Color.white);
            // Without kerbs, each side of the ramp gets a skirt whose top follows the slope from
            // KitDirtY at the crest to the landing at the floor.
            if (style.kitNoKerb)
            {
                foreach (var s in new float[] { -1f, 1f })
                    KitSkirt(m, style.kitDirtUV, crest + across * (s * half), floor + across * (s * half),
                        across * s, KitDirtY, -0.08f, landing, 0.8f);
                return;
            }
            // Four kerb stones per side, centred halfway down the ramp at the slope's midpoint
            // height. The slope argument tilts the row to follow the incline.
            foreach (var s in new float[] { -1f, 1f })
                KitKerb(m, style, crest + outward * (RampLength * 0.5f) + across * (s * (half - KitKerbInset)), outward,
                    RampLength, KitDirtY + slope * RampLength * 0.5f, rng, 4, slope);
        }

        // a road cell: dirt ground, kerbs along the closed sides, a few pebbles and now and then a cobble
        static void KitRoadCell(KitMesh core, KitMesh detail, ArenaBoardStyle style, Vector3 centre,
            int x, int z, RoadConnections mask, Dictionary<(int, int), RoadConnections> roads, KitRandom rng)
        {
            // Kit road cell: dirt ground first, then kerbs or skirts on the closed sides, corner
            // stones, pebbles and an occasional cobble, all drawn from the shared generator.
            const float size = 1.25f;
            const float half = size * 0.5f;
            // dirt is a 2x2 repeating tiling over the whole board
            KitGround(core, style.kitDirtUV, centre, half, KitDirtY, 2, x & 1, z & 1);
            // With kitNoKerb the method returns after the skirts, so no pebbles or cobbles are
            // added and no random values are drawn for this cell.
            if (style.kitNoKerb)
            {
                // no kerbs: a shaded skirt on each closed side
                foreach (var side in new[] { RoadConnections.North, RoadConnections.East, RoadConnections.South, RoadConnections.West })
                    if ((mask & side) == 0)
                    {
                        var outward = KitDir(side);
                        var across = Vector3.Cross(Vector3.up, outward);
                        var edge = centre + outward * half;
                        KitSkirt(core, style.kitSeamUV, edge - across * half, edge + across * half, outward, KitDirtY, 0.020f, float.NaN, 0.72f);
                    }
                return;
            }
            // A closed side is one whose bit is missing from the mask. Its kerb runs across the
            // cell KitKerbInset in from that edge.
            foreach (var side in new[] { RoadConnections.North, RoadConnections.East, RoadConnections.South, RoadConnections.West })
                if ((mask & side) == 0)
                    KitKerb(core, style, centre + KitDir(side) * (half - KitKerbInset), Vector3.Cross(Vector3.up, KitDir(side)),
                        size, KitDirtY, rng);
            // where two open sides meet, two short stones fill the corner
            foreach (var (a, b) in new[] { (RoadConnections.North, RoadConnections.East), (RoadConnections.East, RoadConnections.South), (RoadConnections.South, RoadConnections.West), (RoadConnections.West, RoadConnections.North) })
                if ((mask & a) != 0 && (mask & b) != 0)
                {
                    // Example: for North and East open, the corner is centre + (0.525, 0, 0.525).
                    // One stone sits 0.02 toward East and one 0.2 toward North.
                    var corner = centre + (KitDir(a) + KitDir(b)) * (half - KitKerbInset);
                    KitKerb(core, style, corner + KitDir(b) * (0.02f), KitDir(b), 0.2f, KitDirtY, rng, 1);
                    KitKerb(core, style, corner + KitDir(a) * 0.2f, KitDir(a), 0.2f, KitDirtY, rng, 1);
                }
            // pebbles over the dirt
            {
                // Three to five pebbles. Their positions are drawn even when the style has no
                // pebbles, keeping the random sequence the same length.
                int count = 3 + rng.Next(3);
                for (int i = 0; i < count; i++)
                {
                    var p = centre + new Vector3(rng.Range(-1f, 1f) * 0.42f, KitDirtY,
                        rng.Range(-1f, 1f) * 0.42f);
                    if (Has(style.kitPebbles))
                        detail.Add(rng.Pick(style.kitPebbles),
                            KitTRS(p, rng.Range(0f, 360f), rng.Range(0.8f, 1.3f)), Color.white);
                }
                // now and then a cobble
                if (rng.Value() < 0.5f && Has(style.kitCobbles))
                    detail.Add(rng.Pick(style.kitCobbles),
                        KitTRS(centre + new Vector3(rng.Range(-1f, 1f) * 0.35f, KitLipDrop, rng.Range(-1f, 1f) * 0.35f),
                            rng.Range(0f, 360f), rng.Range(0.6f, 0.8f)), Color.white);
            }
        }

        /// <summary>
        /// Builds the kit board. A first pass over the cells lays road cells, rubble beds or ground
        /// with one slab each. A second pass dresses seams and corners with grass. Then the border
        /// is added and each mesh is built.
        /// </summary>
        static void KitBoard(Transform root, MapDefAsset map, ArenaBoardStyle style)
        {
            var roads = VisualRoads(map);
            // A road is any cell in the visual road dictionary, including the edge-extended masks.
            bool IsRoad(int cx, int cz) => roads.ContainsKey((cx, cz));
            bool Inside(int x, int z) => x >= 0 && z >= 0 && x < map.width && z < map.height;
            var debris = DebrisCells(map);
            var bareCells = BareCells(map);
            const float size = 1.25f;
            const float half = size * 0.5f;
            // The seed depends only on width and height, so maps of the same size draw the same
            // sequence. Every draw below consumes from it, so adding, removing or reordering a
            // draw changes everything placed after it.
            var rng = new KitRandom(map.width * 131 + map.height * 17 + 22102026);
            // RegisterGrass must run before any Add, because Add reads the grass and rim sets when
            // a mesh is appended.
            KitMesh.RegisterGrass(style);
            // the core always draws; details and extras carry a minimum quality level
            var core = new KitMesh();
            var detail = new KitMesh();
            var extra = new KitMesh();
            // pieces on cells whose ground a stream replaces are kept apart from the drawn meshes
            var rubble = new KitMesh();
            // A local copy of Color.white used as the tint for every dressing piece below.
            var white = Color.white;

            for (int z = 0; z < map.height; z++)
                for (int x = 0; x < map.width; x++)
                {
                    var c = map.GridToWorld3(new Vec(x, z), 0f);
                    var hash = CellHash(x, z);
                    // Road cells get nothing else: no seam ground, no slab and no rubble.
                    if (roads.TryGetValue((x, z), out var mask))
                    {
                        KitRoadCell(core, detail, style, c, x, z, mask, roads, rng);
                        continue;
                    }
                    // Every non-road cell first gets a flat seam-level ground quad; the slab or
                    // rubble bed sits on top of it.
                    KitGround(core, style.kitSeamUV, c, half, KitSeamY, 1, 0, 0);
                    if (debris.Contains((x, z)))
                    {
                        // Debris wins over bare cells, but a bed on a bare cell goes into the
                        // rubble mesh rather than core.
                        if (bareCells.Contains((x, z))) KitRubbleBed(rubble, style, c, half, rng);
                        else KitRubbleBed(core, style, c, half, rng);
                        continue;
                    }
                    if (bareCells.Contains((x, z))) continue;  // a stream replaces this cell's ground
                    // The slab index mixes a fixed pattern with bits of the hash, so neighbouring
                    // cells rarely repeat.
                    var slab = style.kitSlabs[(x * 7 + z * 3 + (hash >> 5)) % style.kitSlabs.Length];
                    // Brightness is 0.9 plus up to about 0.16 from the hash's last three digits.
                    // The accent shifts red up and blue down, or the reverse, as on the painted
                    // board.
                    var brightness = 0.9f + ((hash % 1000) / 1000f) * 0.16f;
                    var accent = ((hash / 1000) % 100 / 100f - 0.5f);
                    Color tint = new(brightness * (1f + accent * 0.06f), brightness, brightness * (1f - accent * 0.07f));
                    // Small random offsets in x and z and a slight drop below KitSlabBase keep
                    // neighbouring slabs from lining up exactly.
                    Vector3 p = c + new Vector3(rng.Range(-0.012f, 0.012f), KitSlabBase + rng.Range(-0.004f, 0.002f), rng.Range(-0.012f, 0.012f));
                    // a quarter-turn per cell plus a small yaw and tilt
                    core.Add(slab, KitTRS(p, (x + z * 3 + (hash >> 9)) % 4 * 90 + rng.Range(-1.5f, 1.5f), 1f,
                        rng.Range(-0.35f, 0.35f), rng.Range(-0.35f, 0.35f)), tint);
                }
            // sprigs along the seams between cells and tufts at shared corners
            for (int z = 0; z < map.height; z++)
                for (int x = 0; x < map.width; x++)
                {
                    // Road cells are skipped here, so seams next to roads are dressed only from
                    // the ground cell's side.
                    if (IsRoad(x, z)) continue;
                    Vector3 centre = map.GridToWorld3(new Vec(x, z), 0f);
                    foreach (var (dx, dz) in new[] { (1, 0), (0, 1), (-1, 0), (0, -1) })
                    {
                        if (!Inside(x + dx, z + dz)) continue;
                        bool other = IsRoad(x + dx, z + dz);
                        // A seam between two ground cells is dressed only from its -x or -z cell,
                        // so each shared seam is done once. A seam onto a road is dressed whatever
                        // its direction.
                        if (!other && (dx < 0 || dz < 0)) continue;
                        Vector3 edge = centre + new Vector3(dx * half, KitSeamY, dz * half);
                        // A seam whose cells are both stream-replaced sends its grass to the
                        // rubble mesh instead of detail and extra.
                        bool rubbleBetween = bareCells.Contains((x, z)) && bareCells.Contains((x + dx, z + dz));
                        KitMesh dress = rubbleBetween ? rubble : detail;
                        KitMesh seams = rubbleBetween ? rubble : extra;
                        // With dx and dz swapped and made absolute, along runs down the seam: a
                        // seam toward +x runs along z.
                        Vector3 along = new(Mathf.Abs(dz), 0f, Mathf.Abs(dx));
                        // Road-facing seams get three stones and 0.04 of pull back into the ground
                        // cell, so sprigs stay off the dirt.
                        int count = other ? 3 : 4;
                        for (int i = 0; i < count; i++)
                        {
                            // Each step places one sprig in the dress mesh and one in the seams
                            // mesh at independent positions along the seam.
                            Vector3 s = edge + along * (rng.Range(-0.45f, 0.45f) * size)
                                - (other ? new Vector3(dx, 0f, dz) * 0.04f : Vector3.zero);
                            if (Has(style.kitSprigs))
                                dress.Add(rng.Pick(style.kitSprigs), KitTRS(s, rng.Range(0f, 360f), rng.Range(1f, 1.45f)), white);
                            if (Has(style.kitSprigs))
                                seams.Add(rng.Pick(style.kitSprigs), KitTRS(edge + along * (rng.Range(-0.45f, 0.45f) * size)
                                    - (other ? new Vector3(dx, 0f, dz) * 0.035f : Vector3.zero), rng.Range(0f, 360f),
                                    rng.Range(0.8f, 1.1f)), white);
                        }
                    }
                    // The corner tuft goes at the shared corner of this cell and its +x, +z and
                    // diagonal neighbours, only when all of them are ground, with a 90% chance.
                    if (Inside(x + 1, z + 1) && !IsRoad(x + 1, z) && !IsRoad(x, z + 1) && !IsRoad(x + 1, z + 1)
                        && Has(style.kitTufts) && rng.Value() < 0.9f)
                    {
                        Vector3 corner = centre + new Vector3(half, KitSeamY, half);
                        detail.Add(rng.Pick(style.kitTufts), KitTRS(corner, rng.Range(0f, 360f), rng.Range(0.7f, 0.95f)), white);
                    }
                }
            // The border runs last and keeps drawing from the same generator, so it depends on
            // every draw made above.
            KitBoardEdge(core, detail, extra, style, map, roads, rng);
            // Core has no QualityDetail, so it shows at every quality level.
            core.Build("Painted board", root, style.kitMaterial);
            var meshDetail = detail.Build("Board kit details", root, style.kitMaterial);
            if (meshDetail) meshDetail.AddComponent<QualityDetail>().minimumLevel = 1;
            var meshExtra = extra.Build("Board kit extras", root, style.kitMaterial);
            if (meshExtra) meshExtra.AddComponent<QualityDetail>().minimumLevel = 2;
        }

        /// <summary>
        /// Returns the new root, or null for a null asset. With editorPreview set, no colliders or
        /// tap targets are added, lighting and texture tracking are skipped, and every object is
        /// flagged not to be saved.
        /// </summary>
        public static Transform Build(MapDefAsset asset, bool editorPreview = false)
        {
            if (asset == null) return null;
            // theme indexes four-entry colour tables in BuildBoard, BuildConnectedSurface and
            // BuildSlots, so it is clamped to 0..3.
            var theme = Mathf.Clamp(asset.theme, 0, 3);
            var root = new GameObject("Grid sanctuary • " + asset.mapName).transform;
            // The board comes before the path, slots and props; the environment comes after them.
            BuildBoard(root, asset, theme);
            BuildPath(root, asset, theme);
            BuildSlots(root, asset, theme, editorPreview);
            BuildProps(root, asset, editorPreview);
            // Endpoint markers are skipped only when an environment prefab exists and asks to
            // replace them.
            if (asset.environmentPrefab == null || !asset.environmentPrefab.replaceEndpointMarkers)
                BuildStartAndExit(root, asset, theme);
            if (asset.environmentPrefab != null)
            {
                var environment = UnityEngine.Object.Instantiate(asset.environmentPrefab, root);
                environment.name = asset.environmentPrefab.name;
                // boardSize must be set before PaintedDecor, which reads it to size the ground
                // fade rectangle.
                environment.boardSize = new Vector2(asset.width * 1.25f, asset.height * 1.25f);
                PaintedDecor(root, environment);
                Forest(root, asset, environment.boardStyle);
                var trims = environment.boardStyle ? environment.boardStyle.detailTrims : null;
                if (trims != null && trims.Length > 0) root.gameObject.AddComponent<ArenaDetailTrim>().Setup(trims, environment);
                // Prepare runs last, after decor, forest and trims have been added to the scene.
                environment.Prepare();
            }
            if (!editorPreview) WorldArt.ApplyLighting(asset.environmentPrefab != null ? asset.environmentPrefab.lighting : null);
            if (!editorPreview) HdTextures.TrackHierarchy(root.gameObject);
            if (editorPreview) SetPreviewFlags(root.gameObject);
            return root;
        }

        static void BuildBoard(Transform root, MapDefAsset map, int theme)
        {
            // Four grass colours and four alternates, one per theme. An environment may override
            // both with its own materials.
            var grasses = new[] { WorldArt.Hex("648d57"), WorldArt.Hex("5e6970"), WorldArt.Hex("8c9364"), WorldArt.Hex("89abb7") };
            var alternates = new[] { WorldArt.Hex("6f985f"), WorldArt.Hex("68747b"), WorldArt.Hex("979e6e"), WorldArt.Hex("94b7c3") };
            var stone = WorldArt.Mat(WorldArt.Hex("46545a"), 0, 0);
            var base_ = WorldArt.Mat(grasses[theme], 0, 0);
            var accent = WorldArt.Mat(alternates[theme], 0, 0);
            if (map.environmentPrefab != null)
            {
                if (map.environmentPrefab.boardGrass != null) base_ = map.environmentPrefab.boardGrass;
                if (map.environmentPrefab.boardGrassAlternate != null) accent = map.environmentPrefab.boardGrassAlternate;
            }
            // The default water slab is a wide thin cube under the board, unless the environment
            // replaces it.
            if (map.environmentPrefab == null || !map.environmentPrefab.replaceDefaultWater)
                Cube("Water", root, new Vector3(0, -0.72f, 0), new Vector3(40, 0.12f, 40), WorldArt.Mat(WorldArt.Hex("244a5b"), 0.45f, 0), false);

            var prefabStyle = map.environmentPrefab != null ? map.environmentPrefab.boardStyle : null;
            // A painted style builds the whole board through PaintedBoard and skips the per-cell
            // objects below.
            if (prefabStyle != null && prefabStyle.PaintedBoard)
            {
                PaintedBoard(root, map, prefabStyle);
                return;
            }
            for (var z = 0; z < map.height; z++)
                for (var x = 0; x < map.width; x++)
                {
                    var cell = new Vec(x, z);
                    var pos = map.GridToWorld3(cell, 0f);
                    var stoneBoard = map.environmentPrefab != null ? map.environmentPrefab.boardStyle : null;
                    // With a slab list, path cells get a sunken grass cube and other cells a slab
                    // mesh chosen by the same pattern as painted slabs and turned in quarter
                    // turns.
                    if (stoneBoard != null && stoneBoard.slabs != null && stoneBoard.slabs.Length > 0)
                    {
                        if (IsPathCell(map, x, z))
                            Cube($"Base {x},{z}", root, pos + Vector3.down * 0.17f, new Vector3(1.25f, 0.34f, 1.25f), base_, false);
                        else
                            MeshObject($"Base {x},{z}", root, pos, stoneBoard.slabs[(x * 7 + z * 3) % stoneBoard.slabs.Length], stoneBoard.stone).transform.localRotation = Quaternion.Euler(0, ((x + z * 3) % 4) * 90, 0);
                        continue;
                    }
                    // Default board: a slightly narrower stone block under every cell. Ground
                    // cubes sit on non-path cells only, so the road art shows over bare stone.
                    Cube($"Base {x},{z}", root, pos + Vector3.down * 0.24f, new Vector3(1.21f, 0.48f, 1.21f), stone, false);
                    // About one cell in five gets the alternate colour. For example, (0, 0) gives
                    // 0 % 5 = 0, so it does.
                    var material = (x * 7 + z * 13) % 5 == 0 ? accent : base_;
                    if (!IsPathCell(map, x, z))
                        Cube($"Ground {x},{z}", root, pos + Vector3.up * 0.04f, new Vector3(1.16f, 0.08f, 1.16f), material, false);
                }
        }

        /// <summary>
        /// Creates one tile object per road cell and tags it with a RoadTileView holding its
        /// coordinates and unextended mask. Its visuals depend on the board style.
        /// </summary>
        static void BuildPath(Transform root, MapDefAsset map, int theme)
        {
            foreach (var node in RoadTopology.Build(map.path, map.width, map.height))
            {
                var cell = node.Key;
                var mask = node.Value;
                GameObject piece = null;
                var yaw = 0f;
                string role;
                // Prefab rotations follow RoadTile's quarter turns: straight 0 or 90, corners 0,
                // 90, 180 or 270 from the N+W corner.
                switch (mask)
                {
                    case RoadConnections.East | RoadConnections.West:
                        piece = map.pathStraightPrefab; role = "Straight"; break;
                    case RoadConnections.North | RoadConnections.South:
                        piece = map.pathStraightPrefab; yaw = 90f; role = "Straight"; break;
                    case RoadConnections.North | RoadConnections.West:
                        piece = map.pathCornerPrefab; role = "Corner"; break;
                    case RoadConnections.North | RoadConnections.East:
                        piece = map.pathCornerPrefab; yaw = 90f; role = "Corner"; break;
                    case RoadConnections.East | RoadConnections.South:
                        piece = map.pathCornerPrefab; yaw = 180f; role = "Corner"; break;
                    case RoadConnections.South | RoadConnections.West:
                        piece = map.pathCornerPrefab; yaw = 270f; role = "Corner"; break;
                    default:
                        var count = 0;
                        // Counts the four low flag bits. Every two-bit mask is matched above, so
                        // the default sees 0, 1, 3 or 4 bits.
                        for (var flag = 1; flag <= 8; flag <<= 1)
                            if ((mask & (RoadConnections)flag) != 0) count++;
                        role = count == 4 ? "Cross" : count == 3 ? "T" : count == 1 ? "End" : "Draft";
                        break;
                }
                var worldPosition = map.GridToWorld3(new Vec(cell.x, cell.z), 0f);
                var stoneBoard = map.environmentPrefab != null ? map.environmentPrefab.boardStyle : null;
                GameObject tile;
                // Painted boards already draw roads in the board mesh, so the tile is an empty
                // positioned object.
                if (stoneBoard != null && stoneBoard.PaintedBoard)
                {
                    tile = new GameObject("Road");
                    tile.transform.SetParent(root, false);
                    tile.transform.position = worldPosition;
                }
                else if (stoneBoard != null)
                {
                    tile = new GameObject("Road");
                    tile.transform.SetParent(root, false);
                    tile.transform.position = worldPosition;
                    // Stone boards extend first- and last-column roads toward the board edge, as
                    // VisualRoads does, and use the wider stylized arms.
                    var boardMask = mask;
                    if (cell.x == 0) boardMask |= RoadConnections.West;
                    if (cell.x == map.width - 1) boardMask |= RoadConnections.East;
                    BuildConnectedSurface(tile.transform, boardMask, theme, true);
                }
                else if (piece != null)
                {
                    tile = UnityEngine.Object.Instantiate(piece, root);
                    tile.transform.position = worldPosition;
                    tile.transform.rotation = Quaternion.Euler(0, yaw, 0);
                    foreach (var collider in tile.GetComponentsInChildren<Collider>())
                    {
                        // Disabling takes the collider out at once; in play mode SafeDestroy calls
                        // Destroy, which removes it only at the end of the frame.
                        collider.enabled = false;
                        SafeDestroy(collider);
                    }
                }
                else
                {
                    tile = new GameObject("Road");
                    tile.transform.SetParent(root, false);
                    tile.transform.position = worldPosition;
                    BuildConnectedSurface(tile.transform, mask, theme);
                }
                tile.name = $"Path {role} {cell.x},{cell.z}";
                // With a soil material, a renderer named "Road ground" or a material whose name
                // contains "grass" gets the board grass, and every other material becomes soil.
                if (map.environmentPrefab != null && map.environmentPrefab.boardSoil)
                    foreach (var renderer in tile.GetComponentsInChildren<MeshRenderer>())
                    {
                        var materials = renderer.sharedMaterials;
                        for (var i = 0; i < materials.Length; i++)
                            materials[i] = renderer.name == "Road ground"
                                || (materials[i] && materials[i].name.IndexOf("grass", StringComparison.OrdinalIgnoreCase) >= 0)
                                    ? map.environmentPrefab.boardGrass : map.environmentPrefab.boardSoil;
                        renderer.sharedMaterials = materials;
                    }
                // RoadTileView keeps the mask before the edge extension applied for stone boards.
                var tileView = tile.AddComponent<RoadTileView>();
                tileView.x = cell.x;
                tileView.z = cell.z;
                tileView.connections = mask;
            }
        }

        /// <summary>
        /// Road surface for one cell. A ground cube is drawn in the theme colour, then road quads
        /// above it over a 3x3 split: the centre square and each connected side's arm.
        /// </summary>
        static void BuildConnectedSurface(Transform tile, RoadConnections mask, int theme, bool stylized = false)
        {
            var colors = new[] { "648d57", "5e6970", "8c9364", "89abb7" };
            // The ground cube spans 0 to 0.08 above the tile, so the road quads at 0.095 sit just
            // over it.
            Cube("Road ground", tile, tile.position + Vector3.up * 0.04f, new Vector3(1.25f, 0.08f, 1.25f), WorldArt.Mat(WorldArt.Hex(colors[theme]), 0, 0), false);

            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // a 3x3 split of the cell: the centre and each connected side get a road quad
            const float half = 1.25f * 0.5f;
            const float minimumExpansion = 0.23f, stylizedExpansion = 0.47f;
            var expansion = stylized ? stylizedExpansion : minimumExpansion;
            // Split lines for both axes. Stylized (0.47) gives a 0.94 centre with 0.155 arms;
            // minimum (0.23) gives a 0.46 centre with 0.395 arms.
            var outward = new[] { -half, -expansion, expansion, half };
            for (var row = 0; row < 3; row++)
                for (var column = 0; column < 3; column++)
                {
                    // Row indexes z and column indexes x, so row 2 is the north arm and column 2
                    // the east arm.
                    var includes = column == 1 && row == 1;
                    includes |= column == 1 && row == 2 && mask.HasFlag(RoadConnections.North);
                    includes |= column == 2 && row == 1 && mask.HasFlag(RoadConnections.East);
                    includes |= column == 1 && row == 0 && mask.HasFlag(RoadConnections.South);
                    includes |= column == 0 && row == 1 && mask.HasFlag(RoadConnections.West);
                    if (!includes) continue;
                    var start = vertices.Count;
                    // Corners in the same order as the board quads, so each quad faces up; the
                    // vertices are local to the tile.
                    vertices.Add(new Vector3(outward[column], 0.095f, outward[row]));
                    vertices.Add(new Vector3(outward[column], 0.095f, outward[row + 1]));
                    vertices.Add(new Vector3(outward[column + 1], 0.095f, outward[row + 1]));
                    vertices.Add(new Vector3(outward[column + 1], 0.095f, outward[row]));
                    triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
                }

            var mesh = new Mesh { name = "Connected road" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var surface = new GameObject("Road surface", typeof(MeshFilter), typeof(MeshRenderer));
            surface.transform.SetParent(tile, false);
            surface.GetComponent<MeshFilter>().sharedMesh = mesh;
            surface.GetComponent<MeshRenderer>().sharedMaterial = WorldArt.Mat(WorldArt.Hex(new[] { "d0c28c", "949ba6", "d1bd83", "c4d2d7" }[theme]), 0, 0);
            surface.AddComponent<OwnedRoadMesh>().mesh = mesh;
        }

        /// <summary>
        /// Builds one slot per valid entry in map.slots, or hands over to BuildFreeCells for
        /// free-placement maps. The loop index is the TapTarget id in every branch.
        /// </summary>
        static void BuildSlots(Transform root, MapDefAsset map, int theme, bool editorPreview)
        {
            var foundation = WorldArt.Mat(WorldArt.Hex("48555a"), 0, 0);
            var brightColors = new[] { WorldArt.Hex("ded3aa"), WorldArt.Hex("b6bec7"), WorldArt.Hex("e1c997"), WorldArt.Hex("d3e0e4") };
            var plate = WorldArt.Mat(brightColors[theme], 0, 0);
            var inlay = WorldArt.Mat(WorldArt.Hex("efe1af"), 0.15f, 0);
            if (map.freePlacement)
            {
                BuildFreeCells(root, map, editorPreview);
                return;
            }
            if (map.slots == null) return;
            for (var i = 0; i < map.slots.Length; i++)
            {
                var cell = map.slots[i];
                // Invalid cells are skipped but still use up their index, so the ids stay equal to
                // the array positions.
                if (!map.IsValidGridCell(cell)) continue;
                Vector3 pos = map.GridToWorld3(cell, 0f);
                var stoneBoard = map.environmentPrefab != null ? map.environmentPrefab.boardStyle : null;
                // Painted pads need both pad meshes; without them a painted style falls through to
                // the stone-board meshes.
                if (stoneBoard != null && stoneBoard.PaintedBoard && stoneBoard.padTop != null && stoneBoard.padBase != null)
                {
                    PaintedPad(root, pos, i, stoneBoard, editorPreview);
                    continue;
                }
                if (stoneBoard != null)
                {
                    var supportMesh = MeshObject($"Slot foundation {i}", root, pos + Vector3.up * 0.19f, stoneBoard.slotBase, stoneBoard.foundation);
                    supportMesh.transform.localScale = new Vector3(1.16f, 0.22f, 1.16f);
                    var platformMesh = MeshObject($"Hero slot {i}", root, pos + Vector3.up * 0.35f, stoneBoard.slotTop, stoneBoard.platform);
                    platformMesh.transform.localScale = new Vector3(1.02f, 0.1f, 1.02f);
                    if (!editorPreview)
                    {
                        platformMesh.AddComponent<BoxCollider>();
                        var meshTarget = platformMesh.AddComponent<TapTarget>(); meshTarget.kind = "slot"; meshTarget.id = i;
                    }
                    Cube("Slot inlay", root, pos + Vector3.up * 0.415f, new Vector3(0.30f, 0.018f, 0.045f), stoneBoard.inlay, false);
                    Cube("Slot inlay", root, pos + Vector3.up * 0.415f, new Vector3(0.045f, 0.018f, 0.30f), stoneBoard.inlay, false);
                    continue;
                }
                Cube($"Slot foundation {i}", root, pos + Vector3.up * 0.19f, new Vector3(1.16f, 0.22f, 1.16f), foundation, false);
                // The platform cube keeps its primitive collider outside preview, so taps can hit
                // it.
                GameObject platform = Cube($"Hero slot {i}", root, pos + Vector3.up * 0.35f,
                    new Vector3(1.02f, 0.1f, 1.02f), plate, !editorPreview);
                Cube("Slot inlay", root, pos + Vector3.up * 0.415f, new Vector3(0.36f, 0.025f, 0.055f), inlay, false);
                Cube("Slot inlay", root, pos + Vector3.up * 0.415f, new Vector3(0.055f, 0.025f, 0.36f), inlay, false);
                if (!editorPreview)
                {
                    var target = platform.AddComponent<TapTarget>(); target.kind = "slot"; target.id = i;
                }
            }
        }

        /// <summary>
        /// Creates a named mesh object under parent and places it at a world position; the position
        /// is set after parenting, so it is not relative to parent.
        /// </summary>
        static GameObject MeshObject(string name, Transform parent, Vector3 position, Mesh mesh, Material material)
        {
            var o = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            o.transform.SetParent(parent, false);
            o.transform.position = position;
            o.GetComponent<MeshFilter>().sharedMesh = mesh;
            o.GetComponent<MeshRenderer>().sharedMaterial = material;
            return o;
        }

        /// <summary>
        /// Plate and spot quads are 1.12 and 1.2 wide; the free-cell tap collider is 1.2 square.
        /// </summary>
        const float CellPlateSize = 1.12f, CellTargetSize = 1.2f, SpotSize = 1.2f;
        static Material cellPlateMaterial, lightSpotMaterial, groundShadeMaterial;
        /// <summary>
        /// Each getter creates its material on first use, and again once the stored one has been
        /// destroyed, since Unity's bool conversion treats a destroyed object as false.
        /// </summary>
        public static Material CellPlateMaterial => cellPlateMaterial ? cellPlateMaterial : cellPlateMaterial = BoardGlow(0);
        public static Material LightSpotMaterial => lightSpotMaterial ? lightSpotMaterial : lightSpotMaterial = BoardGlow(1);
        public static Material GroundShadeMaterial => groundShadeMaterial ? groundShadeMaterial : groundShadeMaterial = BoardGlow(2);
        /// <summary>
        /// Last values passed to ApplyGroundShade, kept so that shade quads made later can re-apply
        /// them.
        /// </summary>
        static Vector4 groundShade;
        static float groundShadeInner;
        // ground shade settings live on the shared material, applied here and to each new shade quad
        public static void ApplyGroundShade(float contact, float contactRadius, float area, float areaRadius, float areaInner = 0f)
        {
            // The four shade values are clamped to 0..1 and the inner area to 0..0.8 before they
            // reach the material.
            groundShade = new Vector4(Mathf.Clamp01(contact), Mathf.Clamp01(contactRadius), Mathf.Clamp01(area), Mathf.Clamp01(areaRadius));
            groundShadeInner = Mathf.Clamp(areaInner, 0f, 0.8f);
            if (groundShadeMaterial) { groundShadeMaterial.SetVector("_Shade", groundShade); groundShadeMaterial.SetFloat("_ShadeInner", groundShadeInner); }
        }

        /// <summary>
        /// Builds one of three glow materials from the BoardGlow shader: 0 free-cell plate, 1 light
        /// spot, 2 ground shade.
        /// </summary>
        static Material BoardGlow(int shape)
        {
            var shader = Resources.Load<Shader>("Effects/BoardGlow");
            // If the effect shader cannot be loaded, the built-in URP Unlit shader is used
            // instead; DontSave keeps the material out of saved scenes.
            var material = new Material(shader != null ? shader : Shader.Find("Universal Render Pipeline/Unlit"))
            { name = shape == 0 ? "Free cell plate" : shape == 1 ? "Hero light spot" : "Hero ground shade", hideFlags = HideFlags.DontSave };
            material.SetFloat("_Shape", shape);
            material.SetFloat("_SrcBlend", 1f);
            // _SrcBlend 1 is One. _DstBlend 1 is One, which is additive; 10 is OneMinusSrcAlpha, a
            // premultiplied-alpha blend used for both the plate and the shade.
            material.SetFloat("_DstBlend", shape == 1 ? 1f : 10f);  // additive spot, alpha-blended plate
            // 3000 is the Transparent queue. Shades go to 2979 and plates and spots to 2980, so
            // shades draw before both.
            material.renderQueue = 3000 - (shape == 2 ? 21 : 20);
            return material;
        }
        static Mesh quadMesh;
        /// <summary>
        /// Flat square quad at a world position, lit by nothing, with shadows and probes off. The
        /// built-in quad mesh is loaded once and shared.
        /// </summary>
        static GameObject FlatQuad(string name, Transform parent, Vector3 position, float size, Material material)
        {
            if (!quadMesh) quadMesh = Resources.GetBuiltinResource<Mesh>("Quad.fbx");
            var o = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            o.GetComponent<MeshFilter>().sharedMesh = quadMesh;
            o.transform.SetParent(parent, false);
            o.transform.position = position;
            // The built-in quad stands upright facing -z; a 90-degree turn about x lays it flat
            // facing up, and the size is applied in its own x and y.
            o.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            o.transform.localScale = new Vector3(size, size, 1f);
            var r = o.GetComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return o;
        }
        /// <summary>
        /// On free-placement maps, each hero cell gets a tappable holder at board height with a
        /// hidden highlight plate; editor previews get none.
        /// </summary>
        static void BuildFreeCells(Transform root, MapDefAsset map, bool editorPreview)
        {
            if (editorPreview) return;
            var cells = map.HeroCells();
            var y = BoardSurfaceY(map);
            for (var i = 0; i < cells.Length; i++)
            {
                if (!map.IsValidGridCell(cells[i])) continue;
                // Cells are placed at the board surface height, so the collider and plate follow
                // whichever board style is in use.
                var pos = map.GridToWorld3(cells[i], y);
                var z = new GameObject(FreeCellPrefix + i);
                z.transform.SetParent(root, false);
                z.transform.position = pos;
                // The collider is thin and a little larger than a cell, 1.2 by 0.06 by 1.2, so a
                // tap anywhere on the cell hits it.
                Collider c = z.AddComponent<BoxCollider>(); (c as BoxCollider).size = new Vector3(CellTargetSize, 0.06f, CellTargetSize);
                var t = z.AddComponent<TapTarget>(); t.kind = "slot"; t.id = i;
                // the highlight plate starts hidden
                FlatQuad(CellHighlightPrefix + i, z.transform, pos + Vector3.up * 0.012f, CellPlateSize, CellPlateMaterial)
                    .GetComponent<MeshRenderer>().enabled = false;
            }
        }
        // a soft ground shadow, drawn flat on the board
        public static GameObject HeroGroundShade(Transform parent, Vector3 position, float size)
        {
            // Reading GroundShadeMaterial creates it on first use. If ApplyGroundShade ran before
            // then, its values exist only in the statics and are carried over here.
            var m = GroundShadeMaterial;
            // the material is shared, so re-apply the current shade each time a quad is made
            m.SetVector("_Shade", groundShade);
            m.SetFloat("_ShadeInner", groundShadeInner);
            return FlatQuad("Hero ground shade", parent, position, size, m);
        }
        /// <summary>
        /// The light spot uses the shared spot material, with a warm colour set per renderer.
        /// </summary>
        public static GameObject HeroLightSpot(Transform parent, Vector3 position)
        {
            // a soft warm glow on the cell under a hero - additive, so it lifts rather than covers
            var spot = FlatQuad("Hero light spot", parent, position, SpotSize, LightSpotMaterial);
            // A property block overrides _BaseColor for this renderer without creating a new
            // material instance.
            var block = new MaterialPropertyBlock();
            block.SetColor("_BaseColor", new Color(1f, 0.66f, 0.3f, 0.85f));
            spot.GetComponent<MeshRenderer>().SetPropertyBlock(block);
            return spot;
        }

        // moves the environment's portal to the position and size set on the board style
        static void PlacePortal(ArenaEnvironment environment, ArenaBoardStyle style)
        {
            // Nothing moves unless the style asks for portal placement and the environment has a
            // portal, even an inactive one.
            if (!style.portalPlace) return;
            var portal = environment.GetComponentInChildren<ArenaPortal>(true);
            if (!portal) return;
            portal.transform.position = style.portalPosition;
            // Width and height are kept at 0.1 or more.
            portal.width = Mathf.Max(0.1f, style.portalSize.x);
            portal.height = Mathf.Max(0.1f, style.portalSize.y);
        }

        // authored ground art placed around the board
        static void PaintedDecor(Transform root, ArenaEnvironment environment)
        {
            // Runs only when the environment has a board style with at least one decor spec.
            var style = environment ? environment.boardStyle : null;
            if (style == null || style.paintedDecor == null || style.paintedDecor.Length == 0) return;
            if (style.hiddenWithPaintedDecor != null && style.hiddenWithPaintedDecor.Length > 0)
            {
                // Empty names are dropped before matching, and the environment root itself is
                // never destroyed.
                var hiddenNames = new HashSet<string>(style.hiddenWithPaintedDecor.Where(n => !string.IsNullOrEmpty(n)));
                // The matches are collected into an array first, so destroying them does not
                // change the hierarchy while it is being searched.
                var hidden = environment.GetComponentsInChildren<Transform>(true)
                    .Where(t => t && t != environment.transform && hiddenNames.Contains(t.name)).ToArray();
                foreach (var t in hidden) if (t) UnityEngine.Object.DestroyImmediate(t.gameObject);
            }
            PlacePortal(environment, style);
            var holder = new GameObject("Painted decor").transform;
            holder.SetParent(root, false);
            foreach (var spec in style.paintedDecor)
            {
                if (spec == null) continue;
                var name = "Painted decor • " + spec.id;
                if (spec.ground)
                {
                    // Ground decor prefers the top view and falls back to the inclined one; a spec
                    // with neither texture is skipped.
                    var ground = spec.top != null && spec.top.texture ? spec.top : spec.inclined;
                    if (ground == null || !ground.texture) continue;
                    var fieldCentre = root.position;
                    // The fade rectangle is the board's extent around the root, grown by the
                    // spec's margin on every side.
                    var halfW = environment.boardSize.x * 0.5f + spec.boardFadeMargin;
                    var halfH = environment.boardSize.y * 0.5f + spec.boardFadeMargin;
                    var fade = new Vector4(fieldCentre.x - halfW, fieldCentre.z - halfH,
                        fieldCentre.x + halfW, fieldCentre.z + halfH);
                    PaintedPile.BuildGround(holder, name, spec.centre, Mathf.Max(0.1f, spec.size.x), ground,
                        spec.layer, spec.boardFade, fade);
                    continue;
                }
                // Non-ground decor needs an inclined view. Its footprint is at least 0.05 on each
                // axis around spec.centre, and the top view is optional.
                if (spec.inclined == null || !spec.inclined.texture) continue;
                float halfX = Mathf.Max(0.05f, spec.size.x) * 0.5f, halfZ = Mathf.Max(0.05f, spec.size.y) * 0.5f;
                PaintedPile.BuildRect(holder, name, spec.centre.x - halfX, spec.centre.x + halfX,
                    spec.centre.z - halfZ, spec.centre.z + halfZ, spec.centre.y, spec.inclined,
                    spec.top != null && spec.top.texture ? spec.top : null);
            }
        }
        // tufts, sprigs and pebbles around the foot of a painted pile on kit boards
        static void PaintedPileBase(KitMesh mesh, MapDefAsset map, MapPropPlacement placement)
        {
            // Dresses the foot of one painted pile with tufts, sprigs and pebbles, appending them
            // to the shared mesh that BuildPaintedPileBases later builds.
            var style = map.environmentPrefab != null ? map.environmentPrefab.boardStyle : null;
            // && binds tighter than ||, so the method also stops when the style has neither tufts
            // nor pebbles; sprigs alone do not count.
            if (style == null || !style.BoardKit || style.kitNoPileFoot || !Has(style.kitTufts) && !Has(style.kitPebbles)) return;
            // Registered here as well because this can run outside KitBoard, and the grass marking
            // has to exist before Add.
            KitMesh.RegisterGrass(style);
            var cells = map.PropCells(placement);
            const float half = 1.25f * 0.5f;
            // World rectangle covered by the prop's cells, each counted as ±0.625 around its
            // centre.
            var x0 = float.MaxValue; var x1 = float.MinValue; var z0 = float.MaxValue; var z1 = float.MinValue;
            foreach (var cell in cells)
            {
                var c = map.GridToWorld(cell);
                x0 = Mathf.Min(x0, c.x - half); x1 = Mathf.Max(x1, c.x + half);
                z0 = Mathf.Min(z0, c.z - half); z1 = Mathf.Max(z1, c.z + half);
            }
            // with an inclined view, the foot follows the pile's drawn footprint
            var ground = PaintedPile.InclinedView(map, map.PropType(placement.propId), placement.propId);
            // An inclined view narrows the rectangle to the drawn pile. For example, a 2.5-wide
            // footprint with widthScale 0.8 gives a half-width of 1.0, which the 0.92 factor trims
            // to 0.92. The front and back also pull in by offset.y, capped at 45% of the depth.
            if (ground != null && ground.texture)
            {
                var cx = (x0 + x1) * 0.5f + ground.offset.x;
                var halfX = (x1 - x0) * Mathf.Min(1f, ground.widthScale) * 0.5f;
                var halfZ = Mathf.Clamp(ground.offset.y, 0f, (z1 - z0) * 0.45f);
                x0 = cx - halfX * 0.92f; x1 = cx + halfX * 0.92f;
                z0 += halfZ; z1 -= halfZ;
            }
            // Seeded from the rounded prop position, so a pile's foot looks the same on every
            // build.
            var rng = new KitRandom(Mathf.RoundToInt(placement.position.x) * 977
                + Mathf.RoundToInt(placement.position.z) * 131 + 24102026);
            void Put(Vector3 p)
            {
                // One roll per spot: below 0.5 a tuft, below 0.75 a sprig, otherwise a pebble.
                // Each missing list falls through to the next choice.
                var roll = rng.Value();
                if (roll < 0.5f && Has(style.kitTufts)) mesh.Add(rng.Pick(style.kitTufts), KitTRS(p, rng.Range(0f, 360), rng.Range(0.75f, 1.1f)), Color.white);
                else if (roll < 0.75f && Has(style.kitSprigs)) mesh.Add(rng.Pick(style.kitSprigs), KitTRS(p, rng.Range(0f, 360), rng.Range(1.1f, 1.5f)), Color.white);
                else if (Has(style.kitPebbles)) mesh.Add(rng.Pick(style.kitPebbles), KitTRS(p, rng.Range(0f, 360), rng.Range(0.8f, 1.2f)), Color.white);
            }
            // Pieces sit 0.015 below the board top so their bases sink in.
            var surface = BoardSurfaceY(map) - 0.015f;
            // a ragged row along the front edge, a sparser one along each side
            int row = Mathf.Max(4, Mathf.RoundToInt((x1 - x0) * 3.2f));
            // About 3.2 pieces per unit along the front edge at z0, at least 4. For example, a
            // width of 2.5 gives 8.
            for (int k = 0; k < row; k++)
                Put(new Vector3(Mathf.Lerp(x0 + 0.1f, x1 - 0.1f, (k + rng.Range(0.1f, 0.9f)) / row), surface,
                    z0 + rng.Range(-0.12f, 0.06f)));
            // About 1.6 per unit of depth down each side, at least 2, pushed slightly outward on
            // each side.
            int side = Mathf.Max(2, Mathf.RoundToInt((z1 - z0) * 1.6f));
            foreach (var edgeX in new[] { x0, x1 })
                for (int k = 0; k < side; k++)
                    Put(new Vector3(edgeX + (edgeX == x0 ? -1 : 1) * rng.Range(-0.02f, 0.1f),
                        surface, Mathf.Lerp(z0 + 0.1f, z1 - 0.2f, (k + rng.Range(0.1f, 0.9f)) / side)));
        }
        /// <summary>
        /// Builds the collected pile feet as one mesh on kit boards, shown from quality level 1;
        /// empty collections produce nothing.
        /// </summary>
        static void BuildPaintedPileBases(Transform root, MapDefAsset map, KitMesh mesh)
        {
            var style = map.environmentPrefab != null ? map.environmentPrefab.boardStyle : null;
            if (style == null || !style.BoardKit) return;
            var go = mesh.Build("Painted pile base", root, style.kitMaterial);
            if (go) go.AddComponent<QualityDetail>().minimumLevel = 1;
        }

        /// <summary>
        /// Places each valid prop: painted props through PaintedPile, everything else as a prefab
        /// instance under its own holder.
        /// </summary>
        static void BuildProps(Transform root, MapDefAsset map, bool editorPreview)
        {
            // Runs even when the map has no props.
            HeroReadability.ApplyGlobals();
            if (map.props == null || map.propPalette == null) return;
            var pileBases = new KitMesh();
            foreach (var placement in map.props)
            {
                if (placement == null) continue;
                var type = FindPropType(map, placement.propId);
                // Types that are neither painted nor backed by a prefab are skipped.
                if (type == null || (type.prefab == null && !type.IsPainted)) continue;
                var cells = map.PropCells(placement);
                // A prop with no cells, or with any cell off the grid, is skipped whole.
                if (cells.Length == 0 || !Array.TrueForAll(cells, map.IsValidGridCell)) continue;
                // Painted props get no holder object; their foot dressing collects into pileBases.
                if (type.IsPainted) { PaintedPile.Build(root, map, placement, type, BoardSurfaceY(map)); PaintedPileBase(pileBases, map, placement); continue; }
                // The holder sits 0.1 plus the type's own offset above the prop centre and turns
                // in quarter turns from placement.rotation.
                var p = map.PropCenter3(placement, 0.1f + type.yOffset);
                var go = new GameObject("Prop • " + placement.propId);
                go.transform.SetParent(root, false);
                go.transform.position = p;
                go.transform.rotation = Quaternion.Euler(0, placement.rotation * 90f, 0);
                go.transform.localScale = Vector3.one * type.scale;
                var instance = UnityEngine.Object.Instantiate(map.environmentPrefab != null && map.environmentPrefab.boardTree != null && placement.propId == "tree" ? map.environmentPrefab.boardTree : type.prefab, go.transform);
                // The environment's tree replaces the holder's type scale with a fixed 0.19.
                if (map.environmentPrefab != null && map.environmentPrefab.boardTree != null && placement.propId == "tree") go.transform.localScale = Vector3.one * 0.19f;
                instance.transform.localPosition = Vector3.zero;
                // Prop colliders are removed, so props never take taps.
                foreach (var collider in instance.GetComponentsInChildren<Collider>()) SafeDestroy(collider);
            }

            BuildPaintedPileBases(root, map, pileBases);
        }

        /// <summary>
        /// Spawn and exit markers are drawn at the first and last path cells, 0.3 up; nothing is
        /// added for an empty path.
        /// </summary>
        static void BuildStartAndExit(Transform root, MapDefAsset map, int theme)
        {
            if (map.path == null || map.path.Length == 0) return;
            var green = WorldArt.Mat(WorldArt.Hex("6cdac0"), 0.15f, 0.8f);
            var race = WorldArt.Mat(WorldArt.Race[theme], 0.2f, 1.2f);
            Vector3 start = map.GridToWorld3(map.path[0], 0.3f), exit = map.GridToWorld3(map.path[map.path.Length - 1], 0.3f);
            Cube("Spawn marker", root, start, new Vector3(0.68f, 0.12f, 0.68f), green, false);
            Cube("Exit marker", root, exit, new Vector3(0.68f, 0.12f, 0.68f), race, false);
        }

        /// <summary>
        /// Linear scan of the path with rounded coordinates; false when there is no path.
        /// </summary>
        static bool IsPathCell(MapDefAsset map, int x, int z)
        {
            if (map.path == null) return false;
            foreach (var c in map.path) if (Mathf.RoundToInt(c.x) == x && Mathf.RoundToInt(c.z) == z) return true;
            return false;
        }

        /// <summary>
        /// Primitive cube at a world position and scale. The built-in collider is kept only when
        /// collider is true.
        /// </summary>
        static GameObject Cube(string name, Transform parent, Vector3 position, Vector3 scale, Material material, bool collider = false)
        {
            var o = GameObject.CreatePrimitive(PrimitiveType.Cube);
            o.name = name;
            o.transform.SetParent(parent, false);
            o.transform.position = position;
            o.transform.localScale = scale;
            o.GetComponent<Renderer>().sharedMaterial = material;
            var c = o.GetComponent<Collider>();
            if (!collider && c != null) SafeDestroy(c);
            return o;
        }

        /// <summary>
        /// First palette entry with a matching id, skipping null entries; map.propPalette must not
        /// be null.
        /// </summary>
        static MapPropType FindPropType(MapDefAsset map, string id)
        {
            foreach (var type in map.propPalette) if (type != null && type.id == id) return type;
            return null;
        }

        static void SafeDestroy(UnityEngine.Object target)
        {
            if (target == null) return;
            // Play mode defers destruction to the end of the frame; edit mode uses
            // DestroyImmediate, because Destroy cannot be used there.
            if (Application.isPlaying) UnityEngine.Object.Destroy(target);
            else UnityEngine.Object.DestroyImmediate(target);
        }

        /// <summary>
        /// Includes inactive objects, so the whole preview hierarchy is left out of saves.
        /// </summary>
        static void SetPreviewFlags(GameObject root)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.hideFlags = HideFlags.DontSaveInEditor;
        }

        // a forest carpet under the board, a fading edge strip along the board's sides and the clearing bands
        static void Forest(Transform root, MapDefAsset map, ArenaBoardStyle style)
        {
            // Only styles with a forest carpet material get a carpet, a clearing or an edge strip.
            if (style == null || !style.forestCarpet) return;
            var holder = new GameObject("Forest carpet").transform;
            holder.SetParent(root, false);
            var half = map.width * 1.25f * 0.5f;
            var halfZ = map.height * 1.25f * 0.5f;
            var centre = root.position;
            // Board rectangle in world x and z (min x, min z, max x, max z) around the root,
            // handed to each material copy as _Board.
            var board = new Vector4(centre.x - half, centre.z - halfZ, centre.x + half, centre.z + halfZ);
            KitMesh carpet = new KitMesh();
            var carpetHalf = style.forestHalfSize.x;
            var carpetZ = style.forestHalfSize.y;
            var carpetY = style.forestY;
            // The carpet is one flat quad of the style's half-size around the holder, with UVs
            // running 0..1 across it.
            carpet.Quad(new Vector3(-carpetHalf, carpetY, -carpetZ), new Vector3(-carpetHalf, carpetY, carpetZ), new Vector3(carpetHalf, carpetY, carpetZ), new Vector3(carpetHalf, carpetY, -carpetZ), Vector2.zero, new Vector2(0f, 1f), Vector2.one, new Vector2(1f, 0f), Color.white);
            var ground = Instance(style.forestCarpet, board);
            var carpetGo = carpet.Build("Forest carpet", holder, ground);
            if (carpetGo) carpetGo.GetComponent<MeshRenderer>().receiveShadows = false;
            // The clearing is added even when the style has no edge strip, because the edge check
            // comes after it.
            Clearing(holder, map, style, board, carpetY);
            if (!style.forestEdge) return;
            var roads = VisualRoads(map);
            KitMesh edge = new KitMesh();
            var inner = style.forestEdgeInner;
            var outer = style.forestEdgeOuter;
            var tile = Mathf.Max(0.5f, style.forestEdgeTile);
            var stripeY = carpetY + 0.01f;
            // Flat strip between inner and outer distances out from an edge. V runs from 0 at the
            // inner side to 1 at the outer; U starts at u0 and grows by one per forestEdgeTile of
            // length.
            void Strip(Vector3 p0, Vector3 p1, Vector3 outward, float u0, float interiorGap)
            {
                var inner0 = p0 + outward * inner;
                var inner1 = p1 + outward * inner;
                var outer1 = p1 + outward * outer;
                var outer0 = p0 + outward * outer;
                // The east and west strips pass 0.001 and sit that much higher than the north and
                // south ones, so their overlap does not share one height.
                inner0.y = outer0.y = outer1.y = inner1.y = stripeY + interiorGap;
                float along = u0 + (p1 - p0).magnitude / tile;
                Vector2 o00 = new Vector2(u0, 0f), o10 = new Vector2(u0, 1f), o11 = new Vector2(along, 1f), o01 = new Vector2(along, 0f);
                // If the strip would face down, the corners and their UVs swap together, so the
                // texture keeps its direction.
                if (Vector3.Cross(outer0 - inner0, outer1 - inner0).y < 0f)
                { (inner0, inner1) = (inner1, inner0); (outer0, outer1) = (outer1, outer0); (o00, o01) = (o01, o00); (o10, o11) = (o11, o10); }
                edge.Quad(inner0, outer0, outer1, inner1, o00, o10, o11, o01, Color.white);
            }
            // U keeps running from cell to cell and from the north-south pass into the east-west
            // pass, so the pattern does not restart at each cell. Cells where a road leaves get no
            // strip but still advance U.
            float u0b = 0f;
            for (int x = 0; x < map.width; x++)
            {
                float l = -half + x * 1.25f, r = l + 1.25f;
                if (!Leaves(roads, x, map.height - 1, RoadConnections.North)) Strip(new Vector3(l, 0f, halfZ), new Vector3(r, 0f, halfZ), Vector3.forward, u0b, 0f);
                if (!Leaves(roads, x, 0, RoadConnections.South)) Strip(new Vector3(l, 0f, -halfZ), new Vector3(r, 0f, -halfZ), Vector3.back, u0b, 0f);
                u0b += 1.25f / tile;
            }
            for (int z = 0; z < map.height; z++)
            {
                float frontZ = -halfZ + z * 1.25f, backZ = frontZ + 1.25f;
                if (!Leaves(roads, map.width - 1, z, RoadConnections.East)) Strip(new Vector3(half, 0f, frontZ), new Vector3(half, 0f, backZ), Vector3.right, u0b, 0.001f);
                if (!Leaves(roads, 0, z, RoadConnections.West)) Strip(new Vector3(-half, 0f, frontZ), new Vector3(-half, 0f, backZ), Vector3.left, u0b, 0.001f);
                u0b += 1.25f / tile;
            }
            var matMat = Instance(style.forestEdge, board);
            var edgeGo = edge.Build("Forest edge", holder, matMat);
            if (edgeGo) edgeGo.GetComponent<MeshRenderer>().receiveShadows = false;
        }

        // flat clearing bands around the north and side edges of the board: a corner piece at each north
        // corner, a band along the north edge and one down each side, fading out at their open ends
        static void Clearing(Transform holder, MapDefAsset map, ArenaBoardStyle style, Vector4 board, float y)
        {
            // Needs a clearing material; otherwise nothing is drawn.
            if (style == null || !style.forestClearing) return;
            float halfX = map.width * 1.25f * 0.5f, halfZ = map.height * 1.25f * 0.5f;
            float inner = style.clearingInner;
            float depth = Mathf.Max(0.2f, style.clearingDepth);
            // One texture repeat spans four band depths along each band; for example, a depth of
            // 0.5 repeats every 2 units.
            float uvLength = 4f * depth;
            float corner = Mathf.Max(0.2f, style.clearingCorner);
            float cornerInset = style.clearingCornerInset;
            float join = Mathf.Max(0.01f, style.clearingJoin);
            // Bands sit 0.012 above the carpet.
            float cy = y + 0.012f;
            // The side bands end clearingEnd north of the south edge and fade out over the last
            // clearingEndFade, at least 0.01.
            float zEnd = -halfZ + style.clearingEnd;
            float fadeEnd = zEnd + Mathf.Max(0.01f, style.clearingEndFade);
            var mesh = new KitMesh();
            // Vertex alpha drives the fades: solid at 1, clear at 0.
            var solid = new Color(0f, 1f, 1f, 1f);
            var clear = new Color(0f, 1f, 1f, 0f);
            var white = Color.white;
            // Flattens four points to the clearing height. Swapping p1 with p3, along with their
            // UVs and colours, reverses the winding without moving the diagonal.
            void Plane(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector2 a, Vector2 b, Vector2 d, Vector2 e,
                Color ca, Color cb, Color cd, Color ce)
            {
                p0.y = p1.y = p2.y = p3.y = cy;
                if (Vector3.Cross(p1 - p0, p2 - p0).y < 0f) { (p1, p3) = (p3, p1); (b, e) = (e, b); (cb, ce) = (ce, cb); }
                mesh.Quad(p0, p1, p2, p3, a, b, d, e, ca, cb, cd, ce);
            }
            // north-west corner piece
            float westX = -halfX + cornerInset, westZ = halfZ - cornerInset;
            Vector2 WestUV(float x, float z) => new((westX - x) / corner, 1f - (z - westZ) / corner);
            Plane(new Vector3(westX - corner, 0f, westZ), new Vector3(westX - corner, 0f, westZ + corner),
                new Vector3(westX, 0f, westZ + corner), new Vector3(westX, 0f, westZ),
                WestUV(westX - corner, westZ), WestUV(westX - corner, westZ + corner), WestUV(westX, westZ + corner), WestUV(westX, westZ),
                white, white, white, white);
            // north-east corner piece
            float eastX = halfX - cornerInset, eastZ = halfZ - cornerInset;
            Vector2 EastUV(float x, float z) => new((z - eastZ) / corner, 1f - (x - eastX) / corner);
            Plane(new Vector3(eastX, 0f, eastZ), new Vector3(eastX, 0f, eastZ + corner),
                new Vector3(eastX + corner, 0f, eastZ + corner), new Vector3(eastX + corner, 0f, eastZ),
                EastUV(eastX, eastZ), EastUV(eastX, eastZ + corner), EastUV(eastX + corner, eastZ + corner), EastUV(eastX + corner, eastZ),
                white, white, white, white);
            // north band, fading in and out over the join past each corner
            float z0 = halfZ + inner, z1 = z0 + depth;
            // The north band overhangs each corner piece's inner edge by join and fades in and out
            // over that overhang.
            float bandStart = -halfX + cornerInset - join, left = -halfX + cornerInset, right = halfX - cornerInset, bandEnd = halfX - cornerInset + join;
            void Band(float x0, float x1, Color c0, Color c1)
                => Plane(new Vector3(x0, 0f, z0), new Vector3(x0, 0f, z1), new Vector3(x1, 0f, z1), new Vector3(x1, 0f, z0),
                    new Vector2((bandEnd - x0) / uvLength, 1f), new Vector2((bandEnd - x0) / uvLength, 0f),
                    new Vector2((bandEnd - x1) / uvLength, 0f), new Vector2((bandEnd - x1) / uvLength, 1f), c0, c0, c1, c1);
            Band(bandStart, left, clear, solid);
            Band(left, right, solid, solid);
            Band(right, bandEnd, solid, clear);
            // side bands run south from the corners and fade out at the far end
            foreach (var side in new[] { -1, 1 })
            {
                float xr = side * (halfX + inner), xo = side * (halfX + inner + depth);
                // Each side band starts join north of cornerZ and fades in from there down to
                // cornerZ.
                float start = halfZ - cornerInset + join, cornerZ = halfZ - cornerInset;
                // The east side counts U up from the far end and the west side counts down from
                // the start.
                float SideU(float z) => side >= 0 ? (z - zEnd) / uvLength : (start - z) / uvLength;
                void Side(float za, float zb, Color c0, Color c1)
                    => Plane(new Vector3(xr, 0f, za), new Vector3(xo, 0f, za), new Vector3(xo, 0f, zb), new Vector3(xr, 0f, zb),
                        new Vector2(SideU(za), 1f), new Vector2(SideU(za), 0f), new Vector2(SideU(zb), 0f), new Vector2(SideU(zb), 1f),
                        c0, c0, c1, c1);
                Side(start, cornerZ, clear, solid);
                Side(cornerZ, fadeEnd, solid, solid);
                Side(fadeEnd, zEnd, solid, clear);
            }
            var mat = Instance(style.forestClearing, board);
            var mark = mesh.Build("Forest clearing", holder, mat);
            if (mark) mark.GetComponent<MeshRenderer>().receiveShadows = false;
        }

        /// <summary>
        /// Copies source so each board gets its own _Board rectangle without changing the shared
        /// asset; the copy is never saved.
        /// </summary>
        static Material Instance(Material source, Vector4 board)
        {
            var m = new Material(source) { name = source.name + " (board)", hideFlags = HideFlags.DontSave };
            m.SetVector("_Board", board);
            return m;
        }

        // the board's top surface: painted boards use their set height, slab boards their tallest slab, else 0.08
        public static float BoardSurfaceY(MapDefAsset map)
        {
            // Unity's bool conversion on map and environmentPrefab treats missing or destroyed
            // objects as absent.
            var style = map && map.environmentPrefab ? map.environmentPrefab.boardStyle : null;
            // Painted boards, kit boards included, report their configured height directly.
            if (style && style.PaintedBoard) return style.boardHeight;
            var best = float.MinValue;
            if (style != null && style.slabs != null)
            {
                foreach (var stoneMesh in style.slabs)
                    if (stoneMesh) best = Mathf.Max(best, stoneMesh.bounds.max.y);
            }
            // The fallback 0.08 is the top of the default ground cube, which is centred at 0.04
            // and 0.08 tall.
            return best > float.MinValue ? best : 0.08f;
        }

        /// <summary>
        /// Height at which heroes stand: 0.48 without a map or on slot maps, otherwise 0.08 above
        /// the board surface.
        /// </summary>
        public static float HeroStandY(MapDefAsset map)
        {
            if (!map || !map.freePlacement) return 0.48f;
            // free placement: heroes stand just above the board top
            return BoardSurfaceY(map) + 0.08f;
        }
    }
}
