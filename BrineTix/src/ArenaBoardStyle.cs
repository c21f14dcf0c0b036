/*
 * Serializable asset that configures the arena board's look: colours and meshes for cells and hero
 * pads, atlas tile indices, the modelled kit with its rim, forest carpet and clearing measures,
 * portal placement and per-arena presentation tweaks. Three switches are derived from which
 * references are assigned. PaintedBoard turns on when boardMaterial is set, and BoardKit needs
 * kitMaterial plus non-empty slab and cobble arrays. Vacant and Occupied choose the pad palette or
 * the plain palette depending on padTop alone.
 */
using BrineTix.Core;
using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// Style of the arena board: painted board cells and hero pads, the modelled board kit
    /// with its rim, painted decor, the forest carpet and clearing, portal placement and
    /// presentation-only pile tweaks and quality trims.
    /// </summary>
    [CreateAssetMenu(menuName = "BrineTix/Arena board style")]
    public sealed class ArenaBoardStyle : ScriptableObject
    {
        /// <summary>
        /// Plain cell colours, returned by Vacant and Occupied only while padTop is unassigned.
        /// </summary>
        public Color vacant = new Color(0.83f, 0.84f, 0.65f);
        public Color occupied = new Color(0.66f, 0.75f, 0.73f);
        /// <summary>
        /// Slab meshes, used when boardMaterial is empty.
        /// </summary>
        public Mesh[] slabs;
        [Tooltip("Height of the painted board surface; the road ends slope down to the ground outside the board.")]
        public float boardHeight = 0.12f;
        [Tooltip("Atlas tiles (index = row*4 + column, row 0 at the top of the image).")]
        public int[] slabTiles = { 0, 1, 2, 3, 4, 5 };
        [Tooltip("Atlas tiles (index = row*4 + column, row 0 at the top of the image).")]
        public int[] debrisTiles = { 6, 7 };
        /// <summary>
        /// The road tiles come as straight and corner pairs with an alternate index each. The
        /// defaults 8 to 11 fill row 2 (8 = 2*4 + 0 through 11 = 2*4 + 3).
        /// </summary>
        public int roadStraightTile = 8;
        public int roadStraightTileAlt = 9;
        public int roadCornerTile = 10;
        public int roadCornerTileAlt = 11;
        /// <summary>
        /// Tile 13 is row 3, column 1 (13 = 3*4 + 1).
        /// </summary>
        public int edgeTile = 13;
        /// <summary>
        /// Fallback pad meshes, used when padBase or padTop is empty.
        /// </summary>
        public Mesh slotBase;
        public Mesh slotTop;
        /// <summary>
        /// Pad colours, picked by Vacant and Occupied whenever padTop is assigned, whether or not
        /// padBase is.
        /// </summary>
        public Color padVacant = new Color(1f, 0.96f, 0.88f);
        public Color padOccupied = new Color(0.74f, 0.74f, 0.76f);
        public Material stone;
        public Material foundation;
        public Material platform;
        public Material inlay;

        [Header("Painted battlefield board (empty material = slab meshes above)")]
        [Tooltip("BrineTix/Battlefield Board with the 4×4 tile atlas: board cells, hero pads and debris share it.")]
        public Material boardMaterial;
        [Tooltip("Hero pad meshes on the board material (stone plinth and its top with the rune circle). Empty = slotBase/slotTop.")]
        public Mesh padBase, padTop;

        [Header("Modelled board kit (empty material = painted quads)")]
        public Material kitMaterial;
        /// <summary>
        /// Of these arrays, only kitSlabs and kitCobbles are required by BoardKit; the rest may
        /// stay empty.
        /// </summary>
        public Mesh[] kitSlabs, kitCobbles, kitPebbles, kitTufts, kitSprigs;
        public Mesh[] kitDead, kitFlowers, kitBushes, kitRocks, kitRubble;
        [Tooltip("Rim stone variants round the board (nominal size kitRimBlock × kitRimWidth, base at y = 0, length along x). Empty = earth lip.")]
        public Mesh[] kitRim;
        [Tooltip("Rim width across the board edge (m); 0 = kitRimBlock.")]
        public float kitRimWidth;
        [Tooltip("Distance of the rim's centre line from the board edge (m); a strip of seam ground fills the band in between.")]
        public float kitRimOffset;
        [Tooltip("Centre-line radius of the rounded rim corners (m, ≥ kitRimOffset); the arc's centre lies inside the board.")]
        public float kitRimCornerRadius;
        [Tooltip("Nominal rim stone length (m); a cell edge takes CellSize / kitRimBlock stones (one fewer now and then).")]
        public float kitRimBlock = 0.3125f;
        [Tooltip("World height of the rim stones' base (under the ground round the board).")]
        public float kitRimBaseY = -0.09f;
        [Tooltip("Scale of the road kerb stones (their spacing follows); 1 = arena 1.")]
        public float kitKerbScale = 1f;
        [Tooltip("Atlas rectangles (u0, v0, u1, v1) of the per-cell ground textures: road dirt (2×2 cells), seams, rubble, board edge.")]
        public Vector4 kitDirtUV, kitSeamUV, kitRubbleUV, kitEdgeUV;

        [Header("Painted decor (empty = none)")]
        public PaintedDecor[] paintedDecor;
        public string[] hiddenWithPaintedDecor;

        [Header("Forest carpet (empty = none)")]
        public Material forestCarpet;
        public Material forestEdge;
        [Tooltip("Half size of the carpet quad (m, x and z) — beyond every camera's view.")]
        public Vector2 forestHalfSize = new Vector2(34f, 26f);
        [Tooltip("Height of the carpet (m): above the grove floor, under the board, the camp ground and the decor.")]
        public float forestY = -0.02f;
        [Tooltip("Edge strip from / to this distance outside the board (m).")]
        public float forestEdgeInner = 0.25f, forestEdgeOuter = 1.45f;
        [Tooltip("Edge strip: metres along the rim per picture.")]
        public float forestEdgeTile = 4.8f;
        [Header("Forest clearing (empty = none)")]
        public Material forestClearing;
        [Tooltip("Clearing: inner edge (the C1 picture's top) this far outside the board (m), under the rim stones.")]
        public float clearingInner = 0.15f;
        /// <summary>
        /// With the default depth of 1.5 m, one clearing picture runs 4 × 1.5 = 6 m along the rim.
        /// </summary>
        [Tooltip("Clearing: depth of the C1 picture across the rim (m); its length along the rim is 4 × this (4:1).")]
        public float clearingDepth = 1.5f;
        [Tooltip("Clearing corner (C2): canvas size (m) and its centre (the rim's rounded corner) inside the board corner (m, both axes).")]
        public float clearingCorner = 1.77f, clearingCornerInset = 0.395f;
        [Tooltip("Clearing: the strips fade in over this length into the corner piece (m); the side strips end this far below the board's bottom edge and fade over clearingEndFade (m).")]
        public float clearingJoin = 0.25f, clearingEnd = -0.1f, clearingEndFade = 1.4f;

        [Header("Portal placement (presentation only; off = as in the prefab)")]
        public bool portalPlace;
        [Tooltip("World position of the portal's ground anchor (the foot of its oval).")]
        public Vector3 portalPosition;
        /// <summary>
        /// The visible oval on the default size is about 1.05 × 0.79 ≈ 0.83 m wide and 1.95 × 0.79
        /// ≈ 1.54 m tall.
        /// </summary>
        [Tooltip("ArenaPortal width and height (the visible oval is 0.79 of each).")]
        public Vector2 portalSize = new Vector2(1.05f, 1.95f);

        [Header("Painted pile tweaks (presentation only)")]
        public PaintedPileTweak[] paintedPileTweaks;

        [Header("Painted piles recoloured on a boss wave (presentation only)")]
        public PaintedPileBossMask[] paintedPileBossMasks;

        [Header("Quality trim (presentation only)")]
        public ArenaDetailTrimEntry[] detailTrims;
        [Tooltip("Palette ids (MapPropType.id) whose blocked cells keep plain slabs instead of the rubble bed (arena 2: the environment's market fountain stands on the plaza slabs).")]
        public string[] kitSlabsUnderProps;
        [Tooltip("No grass-and-pebble foot dressing at painted piles (arena 2: the street piles stand straight on the paving).")]
        public bool kitNoPileFoot;
        [Tooltip("No kerb stones along the road and its ramps (arena 2, owner 16.11.2026): the cobbles meet the slabs across a seam; a dark skirt closes the step.")]
        public bool kitNoKerb;

        /// <summary>
        /// Uses Unity's object-to-bool conversion, so an unassigned or destroyed material reads as
        /// false.
        /// </summary>
        public bool PaintedBoard => boardMaterial;
        /// <summary>
        /// All four checks must pass. An assigned kitMaterial still yields false when either
        /// kitSlabs or kitCobbles is null or has no elements.
        /// </summary>
        public bool BoardKit => kitMaterial && kitSlabs != null && kitSlabs.Length > 0 && kitCobbles != null && kitCobbles.Length > 0;

        /// <summary>
        /// The palette follows padTop only. Assigning padTop switches both properties to padVacant
        /// and padOccupied, for example (1, 0.96, 0.88) instead of (0.83, 0.84, 0.65).
        /// </summary>
        public Color Vacant => padTop ? padVacant : vacant;
        public Color Occupied => padTop ? padOccupied : occupied;
    }
}
