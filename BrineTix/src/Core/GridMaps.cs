/*
 * Describes an arena as a grid of integer cells and turns it into a world-space MapDef.
 * GridMapData.ToMapDef first runs GridMaps.Validate, which collects every problem instead of
 * stopping at the first, and throws them joined. Only after that does it convert the path, hero
 * cells and obstacles through ToWorld. With freePlacement the hero cells are every cell not on the
 * path or an obstacle; otherwise they are the listed slots. RoadTopology uses GridCell keys to
 * give each valid path cell the direction flags of the road steps that touch it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineTix.Core {
    [Serializable]
    public sealed class GridMapData
    {
        public string id;
        public string name;
        public int width = GridMaps.Size;
        public int height = GridMaps.Size;
        public Vec[] path = Array.Empty<Vec>();
        public Vec[] slots = Array.Empty<Vec>();
        public Vec[] obstacles = Array.Empty<Vec>();
        public bool freePlacement;
        public MapDef ToMapDef()
        {
            var errors = GridMaps.Validate(this);
            if (errors.Count > 0) throw new ArgumentException(string.Join("; ", errors));
            // Validate requires the slots list to be empty in free placement, so the hero cells
            // come only from FreeCells.
            var towers = freePlacement ? GridMaps.FreeCells(this) : slots;
            return new MapDef(id, name,
                path.Select(p => GridMaps.ToWorld(p, width, height)).ToArray(),
                towers.Select(p => GridMaps.ToWorld(p, width, height)).ToArray(),
                width, height, (obstacles ?? Array.Empty<Vec>()).Select(p => GridMaps.ToWorld(p, width, height)).ToArray(), freePlacement);
        }
    }
    public static class GridMaps
    {
        // Базовый размер квадратной карты; допустимы размеры от 2×2 до 32×32.
        public const int Size = 8;
        // Сторона одной клетки в единицах игрового мира.
        public const float CellSize = 1.25f;
        public static bool ValidDimensions(int width, int height) =>
            width >= 2 && width <= 32 && height >= 2 && height <= 32;
        /// <summary>
        /// Accepts only whole-number coordinates inside the grid. NaN is rejected explicitly, and
        /// infinities fail the range test.
        /// </summary>
        public static bool ValidCell(Vec p, int width = Size, int height = Size) =>
            !float.IsNaN(p.x) && !float.IsNaN(p.z) &&
            p.x >= 0 && p.x < width && p.z >= 0 && p.z < height &&
            p.x == Math.Floor(p.x) && p.z == Math.Floor(p.z);
        /// <summary>
        /// Centers the grid on the world origin, with each step 1.25 units. On an 8×8 map cell
        /// (0,0) becomes (-4.375, -4.375) and cell (7,7) becomes (4.375, 4.375).
        /// </summary>
        public static Vec ToWorld(Vec p, int width = Size, int height = Size) =>
            new((p.x - (width - 1) * 0.5f) * CellSize, (p.z - (height - 1) * 0.5f) * CellSize);
        /// <summary>
        /// Inverse of ToWorld, rounding to the nearest cell, so (-4.375, -4.375) returns (0,0) on
        /// an 8×8 map. The result is not range-checked, so ValidCell is needed to reject points off
        /// the grid.
        /// </summary>
        public static Vec ToCell(Vec world, int width = Size, int height = Size) =>
            new((float)Math.Round(world.x / CellSize + (width - 1) * 0.5f),
                (float)Math.Round(world.z / CellSize + (height - 1) * 0.5f));
        public static bool Same(Vec a, Vec b) => a.x == b.x && a.z == b.z;
        public static Vec[] FreeCells(GridMapData map)
        {
            var taken = new HashSet<(float,float)>();
            foreach (var p in map.path ?? Array.Empty<Vec>()) taken.Add((p.x, p.z));
            foreach (var p in map.obstacles ?? Array.Empty<Vec>()) taken.Add((p.x, p.z));
            var result = new List<Vec>();
            // Walks z in the outer loop and x in the inner one, so the result is ordered by z and
            // then x. Path or obstacle cells outside the grid never match and change nothing.
            for (var z = 0; z < map.height; z++)
                for (var x = 0; x < map.width; x++)
                    if (!taken.Contains((x, z))) result.Add(new Vec(x, z));
            return result.ToArray();
        }
        // Якорь — первая клетка фигуры, прямоугольник раскладывается
        // вправо и вверх; нечётный поворот меняет размеры местами.
        public static Vec[] Footprint(Vec anchor, int sizeX, int sizeZ, int rotation)
        {
            // Sizes below 1 are raised to 1, so the footprint always has at least one cell.
            // Example: anchor (2,3), size 2×1 and rotation 1 becomes 1×2 and yields (2,3) and
            // (2,4). No bounds check is done here.
            var w = Math.Max(1, sizeX);
            var h = Math.Max(1, sizeZ);
            if ((rotation & 1) == 1) (w, h) = (h, w);
            var result = new Vec[w * h];
            var n = 0;
            for (var dz = 0; dz < h; dz++)
                for (var dx = 0; dx < w; dx++)
                    result[n++] = new Vec(anchor.x + dx, anchor.z + dz);
            return result;
        }
        /// <summary>
        /// Both cells must be on the grid and differ by exactly 1 along one axis, so diagonals and
        /// repeated cells fail.
        /// </summary>
        public static bool Adjacent(Vec a, Vec b, int width = Size, int height = Size) =>
            ValidCell(a, width, height) && ValidCell(b, width, height) &&
            Math.Abs(a.x - b.x) + Math.Abs(a.z - b.z) == 1;
        public static List<string> Validate(GridMapData map)
        {
            var errors = new List<string>();
            if (!ValidDimensions(map.width, map.height))
                errors.Add("Размеры карты должны быть от 2 до 32 клеток по каждой оси");
            if (string.IsNullOrWhiteSpace(map.id) || !System.Text.RegularExpressions.Regex.IsMatch(map.id, "^[a-z0-9_]+$"))
                errors.Add("ID: используйте a–z, 0–9 и подчёркивание");
            if (string.IsNullOrWhiteSpace(map.name)) errors.Add("Укажите название арены");
            if (map.path == null || map.path.Length < 2) errors.Add("Маршрут должен содержать хотя бы две соседние клетки");
            if (map.path != null)
                for (var i = 0; i < map.path.Length; i++)
                {
                    // An off-grid cell also fails the adjacency test with both of its neighbours,
                    // so one bad point can add up to three messages.
                    if (!ValidCell(map.path[i], map.width, map.height)) errors.Add($"Path {i}: нужны целые координаты X 0–{map.width - 1}, Z 0–{map.height - 1}");
                    if (i > 0 && !Adjacent(map.path[i - 1], map.path[i], map.width, map.height)) errors.Add($"Path {i - 1} → {i}: клетки должны быть соседними по стороне");
                }
            var blocked = map.obstacles ?? Array.Empty<Vec>();
            var blockedCells = new HashSet<(float,float)>();
            for (var i = 0; i < blocked.Length; i++)
            {
                var o = blocked[i];
                if (!ValidCell(o, map.width, map.height)) errors.Add($"Obstacle {i}: нужны целые координаты X 0–{map.width - 1}, Z 0–{map.height - 1}");
                else if (!blockedCells.Add((o.x, o.z))) errors.Add($"Obstacle {i}: препятствия пересекаются");
                if (map.path != null && map.path.Any(p => Same(p, o))) errors.Add($"Obstacle {i}: препятствие на дороге");
            }
            if (map.freePlacement)
            {
                if (map.slots is { Length: > 0 })
                    errors.Add("Свободная расстановка: места строятся из клеток поля, список площадок должен быть пуст");
                else if (ValidDimensions(map.width, map.height) && FreeCells(map).Length < 7)
                    errors.Add($"Свободная расстановка: нужно хотя бы {7} свободных клеток (лимит поля с «Седьмым местом»)");
            }
            else if (map.slots == null || map.slots.Length == 0) errors.Add("Добавьте площадку для героя");
            // Slots are still checked cell by cell in free placement, so a non-empty list there
            // also reports its own cell errors.
            if (map.slots != null)
            {
                var slotCells = new HashSet<(float, float)>();
                for (var i = 0; i < map.slots.Length; i++)
                {
                    var s = map.slots[i];
                    if (!ValidCell(s, map.width, map.height)) errors.Add($"Slot {i}: нужны целые координаты X 0–{map.width - 1}, Z 0–{map.height - 1}");
                    if (!slotCells.Add((s.x, s.z))) errors.Add($"Slot {i}: повторная площадка");
                    if (map.path != null && map.path.Any(p => Same(p, s))) errors.Add($"Slot {i}: площадка на дороге");
                    if (blockedCells.Contains((s.x, s.z))) errors.Add($"Slot {i}: площадка на препятствии");
                }
            }
            return errors;
        }
        public static bool TryEraseTail(Vec[] path, Vec cell, out Vec[] result)
        {
            result = path;
            // Erases only when the given cell is the last one. Otherwise result stays the same
            // array and false is returned.
            if (path == null || path.Length == 0 || !Same(path[^1], cell)) return false;
            result = path.Take(path.Length - 1).ToArray();
            return true;
        }
    }
    // Ключ клетки для словарей: клетки карты — целые координаты.
    public readonly struct GridCell : IEquatable<GridCell>
    {
        public readonly int x, z;
        public GridCell(int x, int z) { this.x = x; this.z = z; }
        public bool Equals(GridCell other) => x == other.x && z == other.z;
        public override bool Equals(object other) => other is GridCell c && Equals(c);
        public override int GetHashCode() => unchecked(x * 397 ^ z);
    }
    // Связи клеток маршрута: каждый переход между соседними точками пути
    // добавляет направление обеим клеткам.
    public static class RoadTopology
    {
        public static Dictionary<GridCell, RoadConnections> Build(Vec[] path, int width = GridMaps.Size, int height = GridMaps.Size)
        {
            var result = new Dictionary<GridCell, RoadConnections>();
            if (path == null) return result;
            foreach (var p in path)
                if (GridMaps.ValidCell(p, width, height)) result[new GridCell((int)p.x, (int)p.z)] = RoadConnections.None;
            for (var i = 1; i < path.Length; i++)
            {
                var a = path[i - 1];
                var b = path[i];
                if (!GridMaps.Adjacent(a, b, width, height)) continue;
                // aside is the side of a that faces b, and bside is the opposite side of b. A step
                // toward larger z counts as North, so (0,0)→(0,1) gives (0,0) North and (0,1)
                // South.
                var aside = b.x > a.x ? RoadConnections.East : b.x < a.x ? RoadConnections.West : b.z > a.z ? RoadConnections.North : RoadConnections.South;
                var bside = b.x > a.x ? RoadConnections.West : b.x < a.x ? RoadConnections.East : b.z > a.z ? RoadConnections.South : RoadConnections.North;
                // A cell visited more than once shares one entry and collects flags from every
                // step through it.
                result[new GridCell((int)a.x, (int)a.z)] |= aside;
                result[new GridCell((int)b.x, (int)b.z)] |= bside;
            }
            return result;
        }
    }
}
