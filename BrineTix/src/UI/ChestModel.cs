using UnityEngine;

namespace BrineTix.UI
{
    // A 3D chest whose lid is opened by rotating it about its hinge axis, starting from the pose it has on load.
    // Opening also turns on a light and lets the interior glow.
    public sealed class ChestModel : MonoBehaviour
    {
        static readonly Color InteriorWood = new Color(0.30f, 0.16f, 0.07f);

        // Axis and full angle of the lid's swing.
        public Vector3 hingeAxis = Vector3.right;
        public float openAngle = -108f;

        // The interior's renderers, and the material slot each one lights up.
        public Renderer[] interiorRenderers;

        public int[] interiorSlots;
        public Light glow;
        public Transform opening;
        public Transform lid;

        Quaternion closed;
        MaterialPropertyBlock block;

        void Awake()
        {
            // The swing is applied relative to the lid's pose on load, so lid must be set before
            // Awake.
            closed = lid.localRotation;
            block = new MaterialPropertyBlock();
        }

        public void Pose(float open, Color light)
        {
            // open 0 is closed and 1 is the full openAngle. open is not clamped here.
            lid.localRotation = closed * Quaternion.AngleAxis(openAngle * open, hingeAxis);

            // The light reaches full strength by open 0.625 (1 / 1.6), at intensity 3.2.
            float shown = Mathf.Clamp01(open * 1.6f);
            glow.color = Color.Lerp(light, Color.white, 0.35f);
            glow.intensity = shown * 3.2f;
            glow.enabled = shown > 0.01f;

            block.SetColor("_EmissionColor", Color.Lerp(Color.black, InteriorWood * 0.5f + light * 0.1f, shown));
            for (int i = 0; i < interiorRenderers.Length; i++)
                interiorRenderers[i].SetPropertyBlock(block, interiorSlots != null && i < interiorSlots.Length ? interiorSlots[i] : 1);
        }
    }
}
