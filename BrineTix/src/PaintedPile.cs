/*
 * Builds a painted picture as a small set of hand-made quads under one GameObject. The inclined
 * card is tilted 45°, the part of the picture past the pivot lies on the floor as a strip, a flat
 * top quad covers the top-down view, and optional scatter decals are clipped to the pile's
 * rectangle. Materials come from the "Effects/PaintedPile" shader, or URP Unlit when that shader
 * is absent, and are cached in static dictionaries keyed by every setting written into them.
 * Before each camera renders, the component enables either the sideways renderers or the top-down
 * ones by the camera's pitch. It owns the meshes it creates and destroys them with itself.
 */
using System.Collections.Generic;
using BrineTix.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace BrineTix
{
    /// <summary>
    /// A pile is a single painted picture stood up where a pile of debris would be.
    /// Outside the top-down camera it is an inclined card with a ground strip under its pivot;
    /// top-down it is a picture laid flat instead.
    ///
    /// The top-down picture may be a second, complete image rather than the sideways one.
    /// </summary>
    [ExecuteAlways]
    public sealed class PaintedPile : MonoBehaviour
    {
        /// <summary>
        /// The tuple nests a second tuple because the key has fourteen parts. The current Cutoff is
        /// part of the key, so changing Cutoff later creates new materials and leaves older ones
        /// cached.
        /// </summary>
        static readonly Dictionary<(Texture, Texture, Color, float, int, bool, float, (float, float, float, bool, Texture, Texture, float)), Material> materials =
            new Dictionary<(Texture, Texture, Color, float, int, bool, float, (float, float, float, bool, Texture, Texture, float)), Material>();
        /// <summary>
        /// Read only when a material is looked up or created, so existing piles keep the value they
        /// were built with.
        /// </summary>
        public static float Cutoff = 0f;
        /// <summary>
        /// Moves the inclined card toward the camera side, opposite to awayFromCamera. BuildGround
        /// also uses it as its quad's height.
        /// </summary>
        const float DepthBias = 0.03f;
        const float GroundLift = 0.008f;
        /// <summary>
        /// Does two jobs: it is the top quad's height over the pile origin, and it is the lower
        /// bound of every width scale. So a zero scale still gives a quad 1% of the rectangle's
        /// width.
        /// </summary>
        const float TopLift = 0.01f;
        /// <summary>How high scatter decals sit over the floor.</summary>
        const float ScatterLift = 0.006f;
        const float GroundDecalLift = 0.03f;
        /// <summary>The depth given to a separate top view's decal when it sets no depth range
        /// of its own.</summary>
        const float DefaultTopHeight = 1.2f;
        /// <summary>
        /// Any of these can stay null, for example when the pivot leaves no card or floor part or a
        /// decal clips away, so Show checks each one.
        /// </summary>
        public MeshRenderer inclined, inclinedGround, top;
        public MeshRenderer scatterInclined, scatterTop;
        readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Null until the first Show, so that first call is never skipped.
        /// </summary>
        bool? showingTop;
        /// <summary>
        /// Read only in Quad, so it must be set before any quad is built.
        /// </summary>
        bool mirrorU;
        /// <summary>
        /// Like Cutoff, this only affects materials created after it changes.
        /// </summary>
        public static bool IgnoreVolume;
        /// <summary>
        /// Passed on to the scatter decals' materials so they take the same global debris look.
        /// </summary>
        bool debris;

        /// <summary>Global look of debris piles: a tint, a saturation and how much of the
        /// highlights to keep. Read by the shader.</summary>
        public static void ApplyDebrisLook(Color tint, float saturation, float keepHighlights)
        {
            // Stored as one minus each value, so a white tint and saturation 1 give all zeros. For
            // example, tint (1, 0.8, 0.6) with saturation 0.5 gives (0, 0.2, 0.4, 0.5). Clamping
            // saturation to 0–2 keeps w within −1 to 1.
            Shader.SetGlobalVector(DimId,
                new Vector4(1 - tint.r, 1 - tint.g, 1 - tint.b, 1 - Mathf.Clamp(saturation, 0f, 2f)));
            Shader.SetGlobalFloat(DimKeepId, Mathf.Clamp01(keepHighlights));
        }
        static readonly int DimId = Shader.PropertyToID("_RgPileDim");
        static readonly int DimKeepId = Shader.PropertyToID("_RgPileDimKeep");

        /// <summary>
        /// Returns a material shared by every quad with equal settings, so callers must not edit
        /// it. Per-pixel depth is used only when pixelDepth is asked for and a volume map is
        /// present. That choice sets the _PILE_DEPTH keyword and the SRPDefaultUnlit pass together.
        /// </summary>
        static Material MaterialFor(PaintedPileView view, int queue, bool pixelDepth, float depthRange, bool debris = false, Texture2D bossMask = null)
        {
            var volume = IgnoreVolume ? null : view.volume;
            // Glow strength enters the key as 0 when there is no glow mask, so views that differ
            // only in that unused value share one material.
            var key = ((Texture)view.texture, (Texture)volume, view.tint, Cutoff, queue, pixelDepth && volume != null, depthRange,
                (view.lightStrength, view.normalAmount, view.sway, debris, (Texture)bossMask, (Texture)view.glow, view.glow ? view.glowStrength : 0f));
            // The Unity null test also rejects a cached material that has since been destroyed,
            // and a new one is then built.
            if (materials.TryGetValue(key, out var found) && found) return found;
            var shader = Resources.Load<Shader>("Effects/PaintedPile");
            var material = new Material(shader ? shader : Shader.Find("Universal Render Pipeline/Unlit"))
            {
                name = "Painted pile " + view.texture.name,
                hideFlags = HideFlags.HideAndDontSave
            };
            material.SetTexture("_BaseMap", view.texture);
            material.SetColor("_Tint", view.tint);
            material.SetFloat("_Cutoff", Cutoff);
            material.SetFloat("_UseVolume", volume != null ? 1 : 0);
            if (volume) material.SetTexture("_VolumeMap", volume);
            material.SetFloat("_DepthRange", depthRange);
            material.SetFloat("_LightStrength", view.lightStrength);
            material.SetFloat("_NormalAmount", view.normalAmount);
            material.SetFloat("_Sway", view.sway);
            material.SetFloat("_DimAffect", debris ? 1 : 0);
            material.SetFloat("_BossShift", bossMask != null ? 1 : 0);
            if (bossMask != null) material.SetTexture("_BossMask", bossMask);
            material.SetFloat("_GlowOn", view.glow ? 1 : 0);
            if (view.glow)
            {
                material.SetTexture("_GlowMask", view.glow);
                material.SetFloat("_GlowStrength", view.glowStrength);
            }
            var useDepth = pixelDepth && volume != null;
            if (useDepth) material.EnableKeyword("_PILE_DEPTH");
            else material.DisableKeyword("_PILE_DEPTH");
            material.SetShaderPassEnabled("SRPDefaultUnlit", useDepth);
            material.renderQueue = queue;
            materials[key] = material;
            HdTextures.Track(material);
            return material;
        }

        /// <summary>One pile over the cells of a map prop, with its masks from the board style,
        /// and the pile lights' portal set just beyond the start of the map's path.</summary>
        public static PaintedPile Build(Transform parent, MapDefAsset map, MapPropPlacement placement, MapPropType type, float surfaceY)
        {
            // Each cell counts as a square of half-size 0.625 around its centre. For example,
            // cells centred at x 0 and 1.25 give minX −0.625, maxX 1.875 and width 2.5.
            var cells = map.PropCells(placement);
            var half = 0.625f;
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (var cell in cells)
            {
                var centre = map.GridToWorld(cell);
                minX = Mathf.Min(minX, centre.x - half); maxX = Mathf.Max(maxX, centre.x + half);
                minZ = Mathf.Min(minZ, centre.z - half); maxZ = Mathf.Max(maxZ, centre.z + half);
            }
            var masks = BossMask(map, placement.propId);
            // The separate top view is used only when the prop type's paintedTop has a texture.
            // Otherwise BuildRect lays the inclined picture flat.
            var pile = BuildRect(parent, "Painted pile • " + placement.propId,
                minX, maxX, minZ, maxZ, surfaceY,
                InclinedView(map, type, placement.propId),
                type.paintedTop != null && type.paintedTop.texture ? type.paintedTop : null,
                true, masks?.inclinedMask, masks?.topMask);
            // Portal is static, so the last pile built sets it. It lies 1.25 beyond the path's
            // first point, pointing away from the second.
            if (map.path != null && map.path.Length > 1)
            {
                var portal = map.GridToWorld3(map.path[0], surfaceY);
                var second = map.GridToWorld3(map.path[1], surfaceY);
                PaintedPileLights.Portal = portal + (portal - second).normalized * 1.25f;
            }
            return pile;
        }

        /// <summary>The board style's boss mask entry for this prop, if any.</summary>
        static PaintedPileBossMask BossMask(MapDefAsset map, string propId)
        {
            var masks = map && map.environmentPrefab && map.environmentPrefab.boardStyle
                ? map.environmentPrefab.boardStyle.paintedPileBossMasks : null;
            if (masks != null)
                foreach (var mask in masks)
                    if (mask != null && mask.propId == propId) return mask;
            return null;
        }

        /// <summary>The prop's inclined view, shifted by the board style's offset tweak for this
        /// prop, if any.</summary>
        public static PaintedPileView InclinedView(MapDefAsset map, MapPropType type, string propId)
        {
            // The first tweak for this prop with a non-zero offset wins. The view is copied so the
            // shared asset view is left unchanged.
            var view = type?.paintedInclined;
            var tweaks = map && map.environmentPrefab && map.environmentPrefab.boardStyle
                ? map.environmentPrefab.boardStyle.paintedPileTweaks : null;
            if (view == null || tweaks == null) return view;
            foreach (var tweak in tweaks)
            {
                if (tweak == null || tweak.propId != propId || tweak.inclinedOffset == Vector2.zero) continue;
                var shifted = view.Copy();
                shifted.offset += tweak.inclinedOffset;
                return shifted;
            }
            return view;
        }
        /// <summary>
        /// A pile over any rectangle of the board: an inclined card tilted 45°, a ground strip
        /// under the card's pivot, a flat top view and optional scatter decals.
        /// </summary>
        public static PaintedPile BuildRect(Transform parent, string name, float minX, float maxX, float minZ, float maxZ,
            float surfaceY, PaintedPileView view, PaintedPileView topOrNull, bool debris = false,
            Texture2D inclinedMask = null, Texture2D topMask = null)
        {
            var doc = new GameObject(name);
            doc.transform.SetParent(parent, false);
            var centre = new Vector3((minX + maxX) * 0.5f, surfaceY, (minZ + maxZ) * 0.5f);
            doc.transform.position = centre;
            var pile = doc.AddComponent<PaintedPile>();
            pile.mirrorU = view.mirror;
            pile.debris = debris;
            var width = maxX - minX;
            var depth = maxZ - minZ;
            // Quarter pi in radians, so sin and cos are both about 0.7071.
            const float angle = 0.7853982f;
            var sin = Mathf.Sin(angle);
            var cos = Mathf.Cos(angle);
            // alongY runs up the card, and awayFromCamera is perpendicular to it, pointing down
            // and toward +z. The normal passed to Quad is its negative, pointing up and toward −z.
            var alongY = new Vector3(0, cos, sin);
            var awayFromCamera = new Vector3(0, -sin, cos);
            var widthLocal = width * Mathf.Max(TopLift, view.widthScale);
            // The card length follows the texture's aspect. For example, width 2.5 with widthScale
            // 1, aspect 0.8 and heightScale 1 gives 2.0.
            var trueDepth = widthLocal * PaintedTextureAspects.HeightOverWidth(view.texture) * HeightScale(view);
            var along = trueDepth;
            var drop = view.offset.y;
            // The card's base starts at the rectangle's front edge (minZ), moved in z by offset.y
            // and sideways by offset.x.
            var local = new Vector3(view.offset.x, 0, minZ - centre.z + drop);
            var pivotU = Mathf.Clamp01(view.pivot.x);
            var pivotV = Mathf.Clamp01(view.pivot.y);
            // The pivot splits the picture. Across it, starUp and endUp are the extents left and
            // right of the pivot. Along it, v from pivotV to 1 goes on the card and v from 0 to
            // pivotV goes on the floor. For example, pivot (0.5, 0.25), width 2.5 and length 2
            // give −1.25/1.25, lowRun 1.5 and topRun 0.5.
            var starUp = -pivotU * widthLocal;
            var endUp = (1f - pivotU) * widthLocal;
            var lowRun = (1f - pivotV) * along;
            var topRun = pivotV * along;

            if (lowRun > 0f)
            {
                var baseCorner = local - awayFromCamera * DepthBias;
                var along0 = 0f;
                var along1 = lowRun;
                var far = depth - drop;
                // Per-corner values for the shader, from the bottom (along0) and top (along1) of
                // the card. For example, depth 2.5, drop 0 and lowRun 1.5 give the top corners
                // (1.5, about 2.04).
                var coefficients = new Vector4(
                    along0 * cos / sin, (far - along0 * sin) / cos, 0, 0);
                var endCoefficients = new Vector4(
                    along1 * cos / sin, (far - along1 * sin) / cos, 0, 0);
                // With no depth range set on the view, the rectangle's depth is used.
                var depthRange = view.depthRange > 0 ? view.depthRange : depth;
                pile.inclined = pile.Quad("Painted pile inclined",
                    baseCorner + Vector3.right * starUp, baseCorner + Vector3.right * starUp + alongY * lowRun,
                    baseCorner + Vector3.right * endUp + alongY * lowRun, baseCorner + Vector3.right * endUp,
                    new Vector2(0, pivotV), new Vector2(1, 1),
                    MaterialFor(view, queue: 2990, view.occlusion, depthRange, debris, inclinedMask),
                    -awayFromCamera,
                    coefficients, endCoefficients);
            }
            // The part of the picture below the pivot lies on the floor as its own strip.
            if (topRun > 0.0005f)
            {
                var baseCorner = local + Vector3.up * GroundLift;
                // The strip runs toward −z for topRun / sin, about 1.41 times its share of the
                // picture; 0.5 becomes about 0.71. Queue 2970 draws it before the card at 2990.
                var half = new Vector3(0, 0, -topRun / sin);
                pile.inclinedGround = pile.Quad("Painted pile inclined ground",
                    baseCorner + Vector3.right * starUp + half, baseCorner + Vector3.right * starUp,
                    baseCorner + Vector3.right * endUp, baseCorner + Vector3.right * endUp + half,
                    new Vector2(0, 0), new Vector2(1, pivotV),
                    MaterialFor(view, queue: 2970, false, 0, debris, inclinedMask),
                    -awayFromCamera, Vector4.zero, Vector4.zero);
            }
            var displayTop = topOrNull ?? view;
            var topWidth = width * Mathf.Max(TopLift, displayTop.widthScale);
            var topDepth = topWidth * PaintedTextureAspects.HeightOverWidth(displayTop.texture) * HeightScale(displayTop);
            var topPivotU = Mathf.Clamp01(displayTop.pivot.x);
            // A reused inclined picture is centred in z on its offset, with pivot v 0.5 and height
            // 0. A separate top view uses its own pivot and depth range.
            var topPivotV = Mathf.Clamp01(displayTop == view ? 0.5f : displayTop.pivot.y);
            var topLocal = new Vector3(displayTop.offset.x, TopLift, displayTop.offset.y);
            var topHeight = displayTop == view ? 0f : displayTop.depthRange > 0 ? displayTop.depthRange : DefaultTopHeight;
            var topCoefficients = new Vector4(0, 0, topHeight, 0);
            // Without a separate top view the inclined picture is laid flat unlit.
            var topView = displayTop != view ? displayTop : new PaintedPileView
            {
                texture = view.texture, tint = view.tint, lightStrength = 0,
                glow = view.glow, glowStrength = view.glowStrength
            };
            // Corners go counter-clockwise seen from above, from the back-left pivot corner. The
            // top mask applies only to a separate top view.
            pile.top = pile.Quad("Painted pile top",
                topLocal + new Vector3(-topPivotU * topWidth, 0, -topPivotV * topDepth),
                topLocal + new Vector3(-topPivotU * topWidth, 0, (1f - topPivotV) * topDepth),
                topLocal + new Vector3((1f - topPivotU) * topWidth, 0, (1f - topPivotV) * topDepth),
                topLocal + new Vector3((1f - topPivotU) * topWidth, 0, -topPivotV * topDepth),
                new Vector2(0, 0), new Vector2(1, 1),
                MaterialFor(topView, queue: 2990, false, 0, debris, displayTop == view ? inclinedMask : topMask),
                Vector3.up, topCoefficients, topCoefficients);

            // Scatter decals are clipped to the pile's rectangle: one for the inclined look,
            // one for the top view.
            var x0 = minX - centre.x;
            var x1 = maxX - centre.x;
            var z0 = minZ - centre.z;
            var z1 = maxZ - centre.z;
            // The inclined scatter is stretched by 1/sin in z, the same √2 factor as the floor
            // strip, while top scatter keeps stretch 1. FlatDecal returns null when the decal
            // misses the rectangle.
            if (view.scatter)
                pile.scatterInclined = pile.FlatDecal("Painted pile scatter inclined", view.scatter,
                    view.scatterTint, width * Mathf.Max(TopLift, view.scatterWidthScale), 1f / sin,
                    view.scatterOffset, x0, x1, z0, z1, view.scatterHeightScale);
            // The top-down scatter prefers the separate top view's own decal and otherwise reuses
            // the inclined one without the stretch.
            var scatterTop = topOrNull != null && topOrNull.scatter ? topOrNull : null;
            if (scatterTop != null)
                pile.scatterTop = pile.FlatDecal("Painted pile scatter top", scatterTop.scatter,
                    scatterTop.scatterTint, width * Mathf.Max(TopLift, scatterTop.scatterWidthScale), 1,
                    scatterTop.scatterOffset, x0, x1, z0, z1, scatterTop.scatterHeightScale);
            else if (view.scatter)
                pile.scatterTop = pile.FlatDecal("Painted pile scatter top", view.scatter, view.scatterTint,
                    width * Mathf.Max(TopLift, view.scatterWidthScale), 1, view.scatterOffset, x0, x1, z0, z1,
                    view.scatterHeightScale);
            // Starts in the sideways state, and the first camera then switches the pile if needed.
            pile.Show(false);
            PaintedPileLights.Ensure();
            return pile;
        }

        /// <summary>
        /// A picture laid flat over a rectangle of the board's top face.
        /// <para/>
        /// <paramref name="layer"/> gives coplanar layers a deterministic paint order.
        /// <para/>
        /// <paramref name="boardFade"/> above 0 gives the quad a copy of its material with the
        /// board fade set, limited to <paramref name="fadeRect"/>. 0 keeps the plain quad.
        /// </summary>
        public static PaintedPile BuildGround(Transform parent, string name, Vector3 centre, float width,
            PaintedPileView view, int layer, float boardFade = 0f, Vector4 fadeRect = default)
        {
            // Stores its quad in no renderer field, so Show never turns it off and it stays
            // visible in every view. Layers 0–9 map to queues 2940–2949, all drawn before scatter
            // (2968) and floor strips (2970).
            var doc = new GameObject(name);
            doc.transform.SetParent(parent, false);
            doc.transform.position = centre;
            var pile = doc.AddComponent<PaintedPile>();
            pile.mirrorU = view.mirror;
            var depth = width * PaintedTextureAspects.HeightOverWidth(view.texture) * HeightScale(view);
            var left = view.offset.x - width * 0.5f;
            var right = left + width;
            // The quad is centred on the view's offset, and its depth comes from the texture's
            // aspect and height scale.
            var front = view.offset.y - depth * 0.5f;
            var back = front + depth;
            var up = DepthBias;
            var material = MaterialFor(new PaintedPileView { texture = view.texture, tint = view.tint, lightStrength = 0 },
                queue: 2940 + Mathf.Clamp(layer, 0, 9), false, 0, false);
            // The copy is cached by source material, width and rectangle, so equal fades share one
            // material.
            if (boardFade > 0) material = FadedCopy(material, boardFade, fadeRect);
            pile.Quad(name, new Vector3(left, up, front), new Vector3(left, up, back),
                new Vector3(right, up, back), new Vector3(right, up, front),
                Vector2.zero, Vector2.one, material, Vector3.up, Vector4.zero, Vector4.zero);
            return pile;
        }

        static readonly Dictionary<(Material, float, Vector4), Material> faded =
            new Dictionary<(Material, float, Vector4), Material>();

        /// <summary>A cached copy of the material with the board fade width and rectangle set.</summary>
        static Material FadedCopy(Material source, float width, Vector4 rect)
        {
            if (faded.TryGetValue((source, width, rect), out var found) && found) return found;
            var material = new Material(source)
            {
                name = source.name + " (board fade)",
                hideFlags = HideFlags.HideAndDontSave
            };
            material.SetFloat("_BoardFade", width);
            material.SetVector("_BoardFadeRect", rect);
            faded[(source, width, rect)] = material;
            HdTextures.Track(material);
            return material;
        }

        /// <summary>
        /// The decal is centred on the rectangle's middle plus offset, then cut to the rectangle,
        /// with UVs cut in proportion. For example, w 2 centred at 0 over x −1..0.5 keeps u 0 to
        /// 0.75.
        /// </summary>
        MeshRenderer FlatDecal(string name, Texture2D texture, Color tint, float w, float stretch,
            Vector2 offset, float x0, float x1, float z0, float z1, float heightScale = 1)
        {
            // A height scale of zero or less counts as 1, as HeightScale does.
            var h = w * PaintedTextureAspects.HeightOverWidth(texture) * stretch * (heightScale > 0 ? heightScale : 1);
            var px = (x0 + x1) * 0.5f + offset.x;
            var pz = (z0 + z1) * 0.5f + offset.y;
            var left = px - w * 0.5f;
            var right = px + w * 0.5f;
            var front = pz - h * 0.5f;
            var back = pz + h * 0.5f;
            var xa = Mathf.Max(left, x0);
            var xb = Mathf.Min(right, x1);
            var za = Mathf.Max(front, z0);
            var zb = Mathf.Min(back, z1);
            if (xb <= xa || zb <= za) return null;
            var uv0 = new Vector2((xa - left) / w, (za - front) / h);
            var uv1 = new Vector2((xb - left) / w, (zb - front) / h);
            var up = ScatterLift;
            var material = MaterialFor(new PaintedPileView { texture = texture, tint = tint, lightStrength = 0 },
                queue: 2968, false, 0, debris);
            return Quad(name, new Vector3(xa, up, za), new Vector3(xa, up, zb), new Vector3(xb, up, zb),
                new Vector3(xb, up, za), uv0, uv1, material, Vector3.up, Vector4.zero, Vector4.zero);
        }

        static float HeightScale(PaintedPileView v) => v.heightScale > 0 ? v.heightScale : 1;

        /// <summary>
        /// Corner a has (u0, v0), b has (u0, v1), c has (u1, v1) and d has (u1, v0). So a→d runs
        /// along u and a→b along v, and the two triangles are a b c and a c d.
        /// </summary>
        MeshRenderer Quad(string name, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 uv0, Vector2 uv1,
            Material material, Vector3 facing, Vector4 limits0, Vector4 limits1)
        {
            var mesh = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(new List<Vector3> { a, b, c, d });
            var u0 = mirrorU ? 1f - uv0.x : uv0.x;
            var u1 = mirrorU ? 1f - uv1.x : uv1.x;
            mesh.SetUVs(0, new List<Vector2>
            {
                new Vector2(u0, uv0.y), new Vector2(u0, uv1.y),
                new Vector2(u1, uv1.y), new Vector2(u1, uv0.y)
            });
            // Per-corner limits for the shader in the second UV channel. Zeroes mean no limits.
            mesh.SetUVs(1, new List<Vector4> { limits0, limits1, limits1, limits0 });
            var normal = facing.normalized;
            // The tangent points toward increasing u, which is a→d, or d→a when the picture is
            // mirrored.
            var tangentSide = mirrorU ? a - d : d - a;
            var tangent = tangentSide.normalized;
            mesh.SetNormals(new List<Vector3> { normal, normal, normal, normal });
            // The sign tells the shader whether normal × tangent points toward increasing v (a→b)
            // or the other way.
            var bitangentSign = Vector3.Dot(Vector3.Cross(normal, tangent), b - a) >= 0 ? 1f : -1f;
            var tangentProperty = new Vector4(tangent.x, tangent.y, tangent.z, bitangentSign);
            mesh.SetTangents(new List<Vector4> { tangentProperty, tangentProperty, tangentProperty, tangentProperty });
            mesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            mesh.RecalculateBounds();
            var bounds = mesh.bounds;
            // Expand grows the size, so the culling box reaches 0.75 further up and down and 1.5
            // further in each z direction than the flat quad.
            bounds.Expand(new Vector3(0, 1.5f, 3));
            mesh.bounds = bounds;
            // Kept so OnDestroy can free every mesh this pile created.
            meshes.Add(mesh);
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(transform, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.allowOcclusionWhenDynamic = false;
            return renderer;
        }

        void Show(bool topView)
        {
            // Skips the renderer toggles when the state is unchanged, which is most cameras in
            // most frames.
            if (showingTop == topView) return;
            showingTop = topView;
            if (inclined) inclined.enabled = !topView;
            if (inclinedGround) inclinedGround.enabled = !topView;
            if (top) top.enabled = topView;
            if (scatterInclined) scatterInclined.enabled = !topView;
            if (scatterTop) scatterTop.enabled = topView;
        }

        /// <summary>
        /// The angle is the camera's pitch below the horizon. Straight down (forward.y −1) gives
        /// 90° and the top view, and 60° gives the sideways card. The clamp keeps rounding errors
        /// out of Asin, and a missing camera gives false.
        /// </summary>
        public static bool IsTopView(Camera camera)
        {
            // Cameras looking down steeper than 67.5° get the flat top view; anything else
            // gets the sideways card.
            return camera && Mathf.Asin(Mathf.Clamp(-camera.transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg > 67.5f;
        }

        void OnEnable()
        {
            // Each pile is set again before every camera renders, so two cameras in one frame can
            // see different views.
            RenderPipelineManager.beginCameraRendering += BeforeCamera;
        }

        void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= BeforeCamera;
        }

        void BeforeCamera(ScriptableRenderContext context, Camera camera)
        {
            // The !this test covers a destroyed pile whose handler is still attached. Preview and
            // reflection cameras keep whatever state the previous camera left.
            if (!this || camera.cameraType == CameraType.Preview || camera.cameraType == CameraType.Reflection) return;
            // A camera that doesn't draw this pile's layer leaves its state alone.
            if ((camera.cullingMask & (1 << gameObject.layer)) == 0) return;
            Show(IsTopView(camera));
        }

        void OnDestroy()
        {
            foreach (var mesh in meshes)
                if (mesh)
                {
                    // DestroyImmediate is needed outside play mode, where ExecuteAlways also runs
                    // this.
                    if (Application.isPlaying) Object.Destroy(mesh);
                    else Object.DestroyImmediate(mesh);
                }
            meshes.Clear();
        }
    }
}
