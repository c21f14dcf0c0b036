/*
 * Builds a validated, ID-ordered catalog of map assets loaded from the Resources "Maps" folder,
 * and describes each map's grid, road, hero cells and decorations. The static library loads once,
 * on the first read of All. It drops null assets, invalid maps and maps with repeated IDs, logging
 * one warning per dropped map. It then pushes the converted definitions into MapCatalog. Each
 * MapDefAsset builds GridMapData from its fields and validates it along with its decoration
 * palette and placements. It converts to MapDef only when no errors remain. The painted classes
 * carry per-view rendering settings for drawn piles and decor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrineTix.Core
{
    /// <summary>
    /// Каталог карт из ресурсов «Maps»: некорректные карты и карты с повторяющимся ID
    /// исключаются с предупреждением, остальные упорядочиваются по ID.
    /// </summary>
    public static class MapAssetLibrary
    {
        /// <summary>
        /// Null means not loaded yet; Reload sets it back to null so the next read of All loads
        /// again.
        /// </summary>
        static MapDefAsset[] cachedAssets;

        public static MapDefAsset[] All
        {
            get
            {
                // The first read does the loading, logging and MapCatalog configuration. Later
                // reads return the same array until Reload clears it.
                if (cachedAssets == null)
                {
                    cachedAssets = SelectPlayable(
                        Resources.LoadAll<MapDefAsset>("Maps"),
                        out List<string> errors);
                    foreach (string error in errors)
                    {
                        Debug.LogWarning(error);
                    }
                    // ToMapDef throws ArgumentException on any validation error. The assets here
                    // already passed the same ValidationErrors check in SelectPlayable.
                    MapCatalog.Configure(cachedAssets.Select(m => m.ToMapDef()).ToArray());
                }
                return cachedAssets;
            }
        }

        public static MapDef[] Definitions
        {
            get
            {
                // The discard read forces the lazy load in All, which configures MapCatalog.
                // Without it, Definitions could return the empty catalog left by Reload.
                _ = All;
                return MapCatalog.Maps;
            }
        }

        /// <summary>
        /// A negative or too-large index gives null instead of throwing. Indices follow the ordinal
        /// ID order set in SelectPlayable.
        /// </summary>
        public static MapDefAsset Get(int index)
            => index < 0 || index >= All.Length ? null : All[index];

        /// <summary>
        /// Ordinal equality on id; gives null for an unknown ID or for a map that SelectPlayable
        /// excluded.
        /// </summary>
        public static MapDefAsset Get(string id)
            => All.FirstOrDefault(m => m.id == id);

        /// <summary>
        /// Nulls are removed first. Repeated IDs are then found across all remaining assets before
        /// any validation, so every copy of a repeated ID is excluded, not just the later ones. For
        /// example, maps with IDs "a", "b", "b" leave only "a" playable and produce two error
        /// messages.
        /// </summary>
        public static MapDefAsset[] SelectPlayable(
            IEnumerable<MapDefAsset> source,
            out List<string> errors)
        {
            errors = new List<string>();
            MapDefAsset[] assets = source.Where(m => m != null).ToArray();
            HashSet<string> duplicates = new HashSet<string>(
                assets.GroupBy(m => m.id, StringComparer.Ordinal)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key));
            List<MapDefAsset> playable = new List<MapDefAsset>();
            foreach (MapDefAsset map in assets)
            {
                // The duplicate-ID reason is appended to the map's own errors, so one message
                // lists every reason for excluding that map.
                List<string> mapErrors = map.ValidationErrors();
                if (duplicates.Contains(map.id))
                    mapErrors.Add("ID уже используется другой картой");
                if (mapErrors.Count == 0)
                {
                    playable.Add(map);
                }
                else
                {
                    // The message names the asset by its object name rather than by id, since the
                    // id itself may be what is wrong.
                    errors.Add(
                        $"Карта «{map.name}» исключена: "
                        + string.Join("; ", mapErrors));
                }
            }
            // Ordinal ordering makes the order independent of load order and culture; for example,
            // "Map10" sorts before "Map2".
            return playable
                .OrderBy(m => m.id, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// SubsystemRegistration runs at the start of play, before scenes load. This clears static
        /// state that would otherwise persist when the editor skips domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void Reload()
        {
            cachedAssets = null;
            // Emptying MapCatalog keeps maps from a previous run from showing before All loads
            // again.
            MapCatalog.Configure(System.Array.Empty<MapDef>());
        }
    }

    [Serializable]
    public sealed class MapPropType
    {
        /// <summary>
        /// Placements refer to this entry through propId with ordinal matching; ValidationErrors
        /// requires it to be non-blank and unique within the palette.
        /// </summary>
        public string id = "tree";
        public GameObject prefab;
        /// <summary>
        /// Only blocking types count toward ObstacleCells and the overlap checks against the road,
        /// slots and other blocking decorations.
        /// </summary>
        public bool blocksCell = true;
        public float scale = 1f;
        public float yOffset;
        /// <summary>
        /// Footprint size in cells before rotation; PropCells passes both sizes and the placement's
        /// rotation to GridMaps.Footprint.
        /// </summary>
        [Min(1)] public int sizeX = 1;
        [Min(1)] public int sizeZ = 1;
        [Tooltip("Картинка кучи для наклонной камеры (RGBA, фон удалён scripts/chroma-key.py). Задана — prefab не используется.")]
        public PaintedPileView paintedInclined = new PaintedPileView
        {
            pivot = new Vector2(0.5f, 0f)
        };
        [Tooltip("Картинка той же кучи для камеры сверху. Пусто — в виде сверху показывается картинка наклонного вида, лёжа на доске.")]
        public PaintedPileView paintedTop = new PaintedPileView
        {
            pivot = new Vector2(0.5f, 0.5f)
        };
        [Tooltip("Оставить под нарисованной кучей насыпь из щебня доски (иначе под ней обычные плиты).")]
        public bool paintedKeepRubbleBed = true;
        /// <summary>
        /// True only when the inclined view has a texture; a Unity object reads as false when null
        /// or destroyed. A texture set only on the top view does not count.
        /// </summary>
        public bool IsPainted => paintedInclined != null && paintedInclined.texture;
    }

    /// <summary>
    /// Кучка, нарисованная художником, для одного вида камеры.
    /// </summary>
    [Serializable]
    public sealed class PaintedPileView
    {
        public Texture2D texture;
        [Tooltip("Отразить картинку по горизонтали (оба вида; для разнообразия одинаковых куч).")]
        public bool mirror;
        [Tooltip("Россыпь мелких обломков вокруг кучи (RGBA, фон удалён chroma-key.py), лежит на доске внутри прямоугольника. Пусто — нет.")]
        public Texture2D scatter;
        [Tooltip("Текстура объёма (RG нормаль, B близость, A маска травы), sRGB выкл. Пусто — плоская картинка, как раньше.")]
        public Texture2D volume;
        [Tooltip("Глубина в метрах для близости 0 (наклонный вид) или высота для близости 1 (вид сверху). " +
                 "0 — по прямоугольнику: глубина прямоугольника / высота 1,2 м.")]
        [Min(0f)] public float depthRange;
        [Tooltip("Покачивание травы и мха по маске (0 — выкл.).")]
        [Range(0f, 1f)] public float sway;
        [Tooltip("Маска свечения (одноканальная, совпадает с картинкой): светятся вода и кристаллы. Пусто — без свечения.")]
        public Texture2D glow;
        /// <summary>
        /// MemberwiseClone is shallow: the copy shares the same Texture2D references, while
        /// vectors, colours and numbers are copied by value.
        /// </summary>
        public PaintedPileView Copy() => (PaintedPileView)MemberwiseClone();
        /// <summary>
        /// This default is overridden by the initializers in MapPropType and PaintedDecor, which
        /// set a different pivot for each view.
        /// </summary>
        public Vector2 pivot = new Vector2(0.5f, 0f);
        [Min(0.01f)] public float widthScale = 1f;
        [Tooltip("Сжатие/растяжение по высоте поверх пропорций картинки " +
                 "(1 — без искажения; лучше менять widthScale — масштаб равномерный).")]
        [Min(0.01f)] public float heightScale = 1f;
        public Vector2 offset = Vector2.zero;
        public Color tint = Color.white;
        [Tooltip("Ширина россыпи = ширина прямоугольника × это значение " +
                 "(глубина — по пропорциям картинки); выходящее за прямоугольник обрезается.")]
        [Min(0.01f)] public float scatterWidthScale = 1f;
        [Tooltip("Сдвиг центра россыпи от центра прямоугольника, м: x вправо, y вглубь по доске.")]
        public Vector2 scatterOffset = Vector2.zero;
        public Color scatterTint = Color.white;
        [Tooltip("Глубина россыпи × это значение поверх пропорций картинки (1 — как нарисовано; 0 или пусто — тоже 1). " +
                 "Арена 2: одна мягкая маска контактной тени на все кучи.")]
        [Min(0f)] public float scatterHeightScale = 1f;
        [Tooltip("Наклонный вид с объёмом: своя глубина у каждого пикселя (перекрытия) — +1 проход глубины. " +
                 "Выкл. — только свет, сортировка по ближнему краю.")]
        public bool occlusion = true;
        [Tooltip("Сила отклика на огни (0 — без света).")]
        [Min(0f)] public float lightStrength = 1f;
        [Tooltip("Насколько нормаль из карты отклоняет свет (0 — плоская, 1 — полностью).")]
        [Range(0f, 1f)] public float normalAmount = 0.8f;
        [Tooltip("Сила свечения по маске (добавка цвета пикселя × сила).")]
        [Min(0f)] public float glowStrength = 0.6f;
    }

    [Serializable]
    public sealed class MapPropPlacement
    {
        public string propId;
        /// <summary>
        /// Anchor cell of the footprint; ValidationErrors requires it to be a whole cell inside the
        /// map.
        /// </summary>
        public Vec position;
        /// <summary>
        /// The Range attribute limits only the inspector, so ValidationErrors checks 0 to 3 again
        /// for values set in other ways.
        /// </summary>
        [Range(0, 3)] public int rotation;
    }

    [CreateAssetMenu(fileName = "MapDef_New", menuName = "BrineTix/Map")]
    public sealed class MapDefAsset : ScriptableObject
    {
        public const float CellSize = 1.25f;

        [Header("Map")]
        public string id;
        public string mapName;
        [Range(0, 3)] public int theme = 0;

        [Header("Grid dimensions")]
        [Range(2, 32)] public int width = 8;
        [Range(2, 32)] public int height = 8;
        /// <summary>
        /// ValidationErrors reports any value other than Grid.
        /// </summary>
        public MapLayoutMode layoutMode = MapLayoutMode.Grid;

        [Header("Tile Art")]
        public GameObject pathStraightPrefab;
        public GameObject pathCornerPrefab;

        [Tooltip("Свободная расстановка (22.10.2026): герой встаёт на любую клетку, кроме дороги и блокирующих " +
                 "декораций. Места строятся автоматически, построчно (HeroCells / GridMaps.FreeCells); " +
                 "список slots тогда должен быть пуст.")]
        public bool freePlacement;

        [Header("Gameplay")]
        public Vec[] path = Array.Empty<Vec>();
        public Vec[] slots = Array.Empty<Vec>();

        [Header("Presentation")]
        [Tooltip("Запас кадрирования камеры боя вокруг поля по X и Z, единицы мира. Только оформление клиента.")]
        public float cameraMarginX = 0.05f;
        [Header("Presentation")]
        [Tooltip("Запас кадрирования камеры боя вокруг поля по X и Z, единицы мира. Только оформление клиента.")]
        public float cameraMarginY = 0.05f;
        [Tooltip("Добавочный запас кадрирования только снизу поля (единицы мира): поле в кадре выше, " +
                 "нижний край виден над панелью скамейки. 0 — как прежде. Только оформление клиента.")]
        public float cameraMarginBottom;
        [Tooltip("Название локации в верхней панели боя; пусто — не показывать.")]
        public string locationTitle = "";
        public string locationSubtitle = "";
        [Tooltip("Описание арены в меню «О карте и наградах».")]
        [TextArea(2, 6)]
        public string menuDescription = "";
        [Tooltip("Картинка арены в меню; пусто — общая иллюстрация.")]
        public Texture2D menuPreview;
        [Header("Environment")]
        [Tooltip("Внешний визуальный мир. Не входит в маршрут, баланс и серверный каталог.")]
        public ArenaEnvironment environmentPrefab;
        public MapPropType[] propPalette = Array.Empty<MapPropType>();
        public MapPropPlacement[] props = Array.Empty<MapPropPlacement>();

        /// <summary>
        /// The world position depends on the map's width and height as well as the cell, so a
        /// resize moves every cell.
        /// </summary>
        public Vec GridToWorld(Vec cell) => GridMaps.ToWorld(cell, width, height);
        public Vector3 GridToWorld3(Vec cell, float y = 0f)
        {
            // The Vec's z becomes the Vector3 z, and y is the given height.
            Vec p = GridToWorld(cell);
            return new Vector3(p.x, y, p.z);
        }
        public bool IsValidGridCell(Vec cell) => GridMaps.ValidCell(cell, width, height);
        /// <summary>
        /// In free placement, invalid dimensions give an empty array instead of calling FreeCells.
        /// Otherwise, a null slots array also gives an empty one.
        /// </summary>
        public Vec[] HeroCells()
            => freePlacement
                ? (GridMaps.ValidDimensions(width, height) ? GridMaps.FreeCells(ToData()) : Array.Empty<Vec>())
                : (slots ?? Array.Empty<Vec>());

        /// <summary>
        /// Tolerates a null palette and null entries, and returns the first match. With repeated
        /// IDs, which ValidationErrors reports, the earlier entry wins. An unknown or null ID gives
        /// null.
        /// </summary>
        public MapPropType PropType(string propId)
            => (propPalette ?? Array.Empty<MapPropType>()).FirstOrDefault(t => t != null && t.id == propId);

        /// <summary>
        /// A null placement gives no cells. A placement whose type is unknown is treated as a 1×1
        /// footprint at its position.
        /// </summary>
        public Vec[] PropCells(MapPropPlacement placement)
        {
            MapPropType type = placement == null ? null : PropType(placement.propId);
            return placement == null
                ? Array.Empty<Vec>()
                : GridMaps.Footprint(placement.position, type?.sizeX ?? 1, type?.sizeZ ?? 1,
                    placement.rotation);
        }

        /// <summary>
        /// Returns the midpoint of the world positions of the first and last footprint cells. For
        /// example, cells at world x 0 and 2.5 give x 1.25. With no cells, it falls back to the
        /// anchor cell.
        /// </summary>
        public Vector3 PropCenter3(MapPropPlacement placement, float y = 0f)
        {
            Vec[] cells = PropCells(placement);
            if (cells.Length == 0)
                return GridToWorld3(placement.position, y);
            Vec a = GridToWorld(cells[0]);
            Vec b = GridToWorld(cells[cells.Length - 1]);
            return new Vector3((a.x + b.x) * .5f, y, (a.z + b.z) * .5f);
        }

        /// <summary>
        /// Keeps only non-null placements whose type is known and blocking. Cells shared by
        /// overlapping footprints appear once, and the result is sorted by row z, then x, so the
        /// order does not depend on placement order. For example, two 1×1 blocks on one cell yield
        /// a single entry.
        /// </summary>
        public Vec[] ObstacleCells() =>
            (props ?? Array.Empty<MapPropPlacement>())
                .Where(p =>
                {
                    MapPropType type = PropType(p?.propId);
                    return p != null && type != null && type.blocksCell;
                })
                .SelectMany(PropCells)
                .GroupBy(c => (c.x, c.z)).Select(g => g.First())
                .OrderBy(c => c.z).ThenBy(c => c.x).ToArray();

        /// <summary>
        /// Free placement forces slots empty and fills obstacles. Slot mode passes slots and leaves
        /// obstacles unset. The path and slots arrays are assigned by reference, not copied.
        /// </summary>
        public GridMapData ToData()
            => freePlacement
                ? new GridMapData
                {
                    id = id,
                    name = mapName,
                    width = width,
                    height = height,
                    path = path,
                    slots = Array.Empty<Vec>(),
                    freePlacement = true,
                    obstacles = ObstacleCells()
                }
                : new GridMapData
                {
                    id = id,
                    name = mapName,
                    width = width,
                    height = height,
                    path = path,
                    slots = slots
                };

        /// <summary>
        /// Starts from GridMaps.Validate on ToData and adds layout, palette and placement checks;
        /// an empty list means the map is valid.
        /// </summary>
        public List<string> ValidationErrors()
        {
            List<string> errors = GridMaps.Validate(ToData());
            if (layoutMode != MapLayoutMode.Grid)
                errors.Add("Карта должна использовать клеточную сетку");
            MapPropType[] palette = propPalette ?? Array.Empty<MapPropType>();
            Dictionary<string, MapPropType> types = new Dictionary<string, MapPropType>(StringComparer.Ordinal);
            // A repeated ID is reported for the second and later entries only; the first stays in
            // types and is used for placement lookups.
            foreach (MapPropType type in palette)
            {
                if (type == null || string.IsNullOrWhiteSpace(type.id))
                    errors.Add("Укажите ID типа декорации");
                else if (types.ContainsKey(type.id))
                    errors.Add($"Повторяющийся ID декорации: {type.id}");
                else
                {
                    types.Add(type.id, type);
                    // !(scale > 0f) also catches NaN, since every comparison with NaN is false. So
                    // a scale of 0, -1, NaN or infinity is rejected.
                    if (!(type.scale > 0f) || float.IsInfinity(type.scale) ||
                        float.IsNaN(type.yOffset) || float.IsInfinity(type.yOffset))
                        errors.Add($"Некорректный масштаб/высота декорации: {type.id}");
                    if (type.sizeX < 0 || type.sizeZ < 0)
                        errors.Add($"Некорректный размер декорации в клетках: {type.id}");
                }
            }
            // Cells claimed by earlier blocking placements, so overlaps between decorations are
            // found across the whole props list.
            HashSet<(float, float)> occupied = new HashSet<(float, float)>();
            foreach (MapPropPlacement placement in props ?? Array.Empty<MapPropPlacement>())
            {
                if (placement == null)
                {
                    errors.Add("Пустая запись декорации");
                    continue;
                }
                // There is no continue after this, so one placement can report several errors,
                // such as a bad position and a bad rotation.
                if (!IsValidGridCell(placement.position))
                    errors.Add("Декорация вне целой клетки в границах карты");
                if (placement.rotation < 0 || placement.rotation > 3)
                    errors.Add("Поворот декорации должен быть от 0 до 3");
                // Placements with a missing or unknown type, and non-blocking types, get no
                // footprint checks.
                if (placement.propId == null || !types.TryGetValue(placement.propId, out MapPropType type))
                    errors.Add($"Неизвестный тип декорации: {placement.propId}");
                else if (type.blocksCell)
                {
                    Vec[] footprint = PropCells(placement);
                    // The break statements report at most one footprint error per placement,
                    // either out of bounds or overlapping.
                    for (int i = 0; i < footprint.Length; i++)
                    {
                        Vec c = footprint[i];
                        if (!IsValidGridCell(c))
                        {
                            errors.Add($"Декорация {type.id} в ({placement.position.x},{placement.position.z}) выходит за поле");
                            break;
                        }
                        // occupied.Add runs first and returns false when an earlier blocking
                        // placement already took the cell. Slots count only in slot mode, since
                        // free placement has no fixed slots.
                        if (!occupied.Add((c.x, c.z)) ||
                            (path != null && path.Any(v => GridMaps.Same(c, v))) ||
                            (!freePlacement && slots != null && slots.Any(v => GridMaps.Same(c, v))))
                        {
                            errors.Add($"Блокирующая декорация {type.id} в ({placement.position.x},{placement.position.z}) пересекает дорогу, площадку или другую декорацию");
                            break;
                        }
                    }
                }
            }
            return errors;
        }

        /// <summary>
        /// Throws ArgumentException with every error joined by "; ", so callers get either a valid
        /// MapDef or the full list of reasons.
        /// </summary>
        public MapDef ToMapDef()
        {
            List<string> errors = ValidationErrors();
            if (errors.Count > 0)
                throw new ArgumentException(string.Join("; ", errors));
            return ToData().ToMapDef();
        }
    }

    /// <summary>
    /// Нарисованная декорация вокруг поля: наклейка на земле или стоящий предмет.
    /// </summary>
    [Serializable]
    public sealed class PaintedDecor
    {
        public string id = "";
        [Tooltip("Плоская наклейка на земле (картинка сверху в обоих видах), иначе — стоящий предмет как куча.")]
        public bool ground;
        [Tooltip("Центр прямоугольника на земле в мире (y — высота земли).")]
        public Vector3 centre;
        [Tooltip("Размер прямоугольника, м: x — ширина, y — глубина (для наклейки глубина берётся из пропорций картинки).")]
        public Vector2 size = new Vector2(2f, 1.5f);
        /// <summary>
        /// The inclined view starts with a pivot just above its bottom edge, while the top view is
        /// centred.
        /// </summary>
        public PaintedPileView inclined = new PaintedPileView
        {
            pivot = new Vector2(0.5f, 0.06f)
        };
        public PaintedPileView top = new PaintedPileView
        {
            pivot = new Vector2(0.5f, 0.5f)
        };
        [Tooltip("Порядок наклеек на земле 0–9 (больше — поверх).")]
        [Range(0, 9)] public int layer;
        [Tooltip("Наклейка: ширина мягкого перехода к краю поля, м (0 — без перехода). " +
                 "Прозрачность нарастает к полю и становится полной на краю поля + boardFadeMargin.")]
        [Min(0f)] public float boardFade;
        [Tooltip("Наклейка: на каком расстоянии от края поля (м, наружу) наклейка уже полностью исчезает — " +
                 "за линией, где её перекрывают кромка и спуск дороги.")]
        public float boardFadeMargin = 0.3f;
    }
}
