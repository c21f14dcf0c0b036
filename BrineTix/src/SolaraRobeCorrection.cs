using UnityEngine;

namespace BrineTix
{
    /// <summary>The robe's outer silhouette, measured from the body mesh itself: a bind envelope on cylinder coordinates
    /// around the hips joint (azimuth from the left rear quarter all the way round the right because the robe sits to that
    /// side, height above the floor — the height axis is what follows the hip joint through every pose), together with the
    /// shape's outward push at full weight. Where the envelope is still unknown the blend does not act at all. Grids are
    /// <c>[azimuth][height]</c> per layer: back, side.</summary>
    [DefaultExecutionOrder(1000)]
    public sealed class SolaraRobeCorrection : MonoBehaviour
    {
        /// <summary>Outer azimuth is degrees from the rear of the body toward the right side (-180..180).</summary>
        public float azimuthStep = 15f;
        public float heightStep = 0.05f;
        /// <summary>How far past the envelope the leg must reach before the robe is lifted at all.</summary>
        public float margin = 0.07f;
        /// <summary>Angles at which the split between the two back shapes starts and completes — between the two shapes,
        /// with nothing else.</summary>
        public float sideFrom = 15f;
        public float sideTo = 45f;
        /// <summary>Beyond this angle the body mesh itself is never stepped over.</summary>
        public float maxAzimuth = 110f;
        [Tooltip("Weights may exceed 1 a little where the toe reaches past the hem as the leg swings back in.")]
        public float maxWeight = 1.35f;
        [Tooltip("Outer robe radius per azimuth (toward the right) and height; negative where the robe is open.")]
        public float[] envelope = new float[0];
        [Tooltip("Outward push of each shape at weight 1: back R, side R, back L, side L.")]
        public float[] push = new float[0];

        [Tooltip("Right then left: knee (LowerLeg), ankle (Foot), toe tip (Toe_end).")]
        public Transform[] legPoints = new Transform[6];
        public Transform hips;
        [Tooltip("World point → hips-bind analysis frame (metres): x toward the character's right, y back, z up from the ground.")]
        public Matrix4x4 hipsToFrame = Matrix4x4.identity;
        /// <summary>The hip-joint azimuth recorded with the analysis, so a change of animation can be shown.</summary>
        public Vector2 hipsAxis;
        public int azimuthCount;
        public int heightCount;

        public string[] shapes = { "Robe_Back_R", "Robe_Side_R", "Robe_Back_L", "Robe_Side_L" };

        /// <summary>Applied weights, 0..100: back R, side R, back L, side L.</summary>
        public float[] Weights { get; } = new float[4];

        public SkinnedMeshRenderer body;
        int[] indices;

        /// <summary>
        /// Dropping the cached indices makes the next Apply look up the blend-shape indices again
        /// after re-enabling.
        /// </summary>
        void OnEnable() { indices = null; }

        // The pose is final only after every clip-driven constraint pass has run (FinalIK late-updates at -18000).
        void LateUpdate() => Apply();

        public void Apply()
        {
            if (body == null || body.sharedMesh == null || hips == null
                || legPoints == null || legPoints.Length < 6)
                return;
            if (indices == null)
            {
                indices = new int[4];
                for (int i = 0; i < 4; i++)
                    indices[i] = body.sharedMesh.GetBlendShapeIndex(shapes[i]);
            }
            // This maps world points into the hips' local space, then into the bind analysis
            // frame.
            var m = hipsToFrame * hips.worldToLocalMatrix;
            for (int side = 0; side < 2; side++)
            {
                // The sign mirrors x for the left leg, so azimuth is measured toward each leg's
                // own side.
                float sign = side == 0 ? 1f : -1f;
                // The leg's furthest point out, in degrees: the weakest point of the leg's circle.
                float worst = float.NegativeInfinity, azimuth = 0f, height = 0f;
                var knee = legPoints[side * 3];
                var ankle = legPoints[side * 3 + 1];
                var toe = legPoints[side * 3 + 2];
                if (knee == null || ankle == null || toe == null)
                    continue;
                for (int k = 0; k < 3; k++)
                {
                    // Only the ankle, the toe and the knee–ankle midpoint are tested; the knee
                    // itself is not.
                    Vector3 world = k == 0 ? ankle.position
                        : k == 1 ? toe.position : (knee.position + ankle.position) * 0.5f;
                    var local = m.MultiplyPoint3x4(world);
                    float x = local.x - hipsAxis.x, y = local.y - hipsAxis.y;
                    var a = Mathf.Atan2(sign * x, y) * Mathf.Rad2Deg;
                    if (Mathf.Abs(a) > maxAzimuth)
                        continue; // folded behind the hip itself; the body handles it
                    // The envelope is indexed by azimuth toward the right, so the left leg's
                    // mirrored angle is flipped back here.
                    float outer = Sample(envelope, 0, sign * a, local.z);
                    if (outer < 0f)
                        continue; // robe open here: nothing to hide behind
                    // A positive reach means this point lies outside the robe's outer radius by
                    // that many metres.
                    float reach = Mathf.Sqrt(x * x + y * y) - outer;
                    if (reach > worst)
                    { worst = reach; azimuth = a; height = local.z; }
                }
                // If no point qualified, azimuth stays 0, side01 is 0 and weight is 0, so both of
                // this leg's shapes are cleared.
                float side01 = Smooth(sideFrom, sideTo, azimuth);
                float weight = 0f;
                if (worst > float.NegativeInfinity)
                {
                    float push0 = Mathf.Lerp(Cell(push, side * 2, azimuth, height),
                        Cell(push, side * 2 + 1, azimuth, height), side01);
                    // For example, worst -0.02, margin 0.07 and push 0.1 give (0.05 / 0.1) = 0.5.
                    // Pushes at or below 0.02 give 0 rather than a huge ratio.
                    weight = push0 > 0.02f
                        ? Mathf.Clamp((worst + margin) / push0, 0f, maxWeight) : 0f;
                }
                // The two weights always sum to the leg's total weight; side01 only moves it
                // between the back and side shapes.
                Set(side * 2, weight * (1f - side01));
                Set(side * 2 + 1, weight * side01);
            }
        }

        /// <summary>Every weight is written every pose, but the blend-shape upload happens only when it changed — the
        /// robe is animating at every frame it is lifted, which is exactly when it matters.</summary>
        void Set(int shape, float weight)
        {
            Weights[shape] = weight;
            int index = indices[shape];
            if (index >= 0 && !Mathf.Approximately(body.GetBlendShapeWeight(index), weight * 100f))
                body.SetBlendShapeWeight(index, weight * 100f);
        }

        /// <summary>Bilinear interpolation with wrap-around in azimuth; -1 where a cell is empty.</summary>
        float Sample(float[] grid, int layer, float azimuth, float height)
        {
            if (grid == null || azimuthCount < 2 || heightCount < 2)
                return -1f;
            float fa = Mathf.Clamp((azimuth + 180f) / azimuthStep, 0f, azimuthCount - 1);
            float fh = Mathf.Clamp(height / heightStep, 0f, heightCount - 1);
            // a0 and h0 stop one short of the last index so the +1 neighbour stays in range. At
            // the far edge ta or th becomes 1.
            int a0 = Mathf.Min((int)fa, azimuthCount - 2), h0 = Mathf.Min((int)fh, heightCount - 2);
            float ta = fa - a0, th = fh - h0;
            float value = 0f, weight = 0f;
            for (int da = 0; da < 2; da++)
                for (int dh = 0; dh < 2; dh++)
                {
                    int i = layer * azimuthCount * heightCount + (a0 + da) * heightCount + (h0 + dh);
                    if (i >= grid.Length)
                        return -1f;
                    float w = (da == 0 ? 1f - ta : ta) * (dh == 0 ? 1f - th : th);
                    // Negative (open) cells are left out and the remaining weights renormalised.
                    // If all four are open, the result is -1.
                    if (grid[i] >= 0f && w > 0f)
                    { value += grid[i] * w; weight += w; }
                }
            return weight > 0f ? value / weight : -1f;
        }

        float Cell(float[] grid, int layer, float azimuth, float height)
        {
            if (grid == null || azimuthCount < 1 || heightCount < 1)
                return 0f;
            // This is nearest-cell lookup, not interpolation. Negative cells read as 0 push.
            int a = Mathf.Clamp(Mathf.RoundToInt((azimuth + 180f) / azimuthStep), 0, azimuthCount - 1);
            int h = Mathf.Clamp(Mathf.RoundToInt(height / heightStep), 0, heightCount - 1);
            int i = layer * azimuthCount * heightCount + a * heightCount + h;
            return i >= grid.Length ? 0f : Mathf.Max(0f, grid[i]);
        }

        static float Smooth(float from, float to, float x)
        {
            // This is a smoothstep. For example, 30° with 15..45 gives t = 0.5 and a result of
            // 0.5. Below sideFrom the result is 0, and above sideTo it is 1.
            float t = Mathf.Clamp01((x - from) / (to - from));
            return t * t * (3f - 2f * t);
        }
    }
}
