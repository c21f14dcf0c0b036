/*
 * Renders one chest prefab off screen into a shared 1024 by 1024 RenderTexture for the menu. Get
 * lazily builds the single stage: a persistent root holding a turntable, a disabled camera and
 * three directional lights, all limited to layer 29. Has checks for a prefab under Chests3D and
 * caches the answer. Show places the chest on the turntable and starts rendering, Pose turns and
 * opens it, and Hide stops rendering.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace BrineTix.UI
{
    // One chest, rendered off screen, handed to the menu as a RenderTexture. The camera is
    // parked far below the world and sees only layer 29, so nothing of the game leaks in.
    public sealed class ChestStage
    {
        public const int Layer = 29;
        /// <summary>
        /// Keyed by quality, with null folded to the empty string; a failed load is stored as null
        /// too, so a missing prefab is looked up only once.
        /// </summary>
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        static ChestStage instance;

        public RenderTexture Texture { get; private set; }

        readonly GameObject root;
        readonly Camera camera;
        readonly Transform turntable;
        ChestModel model;
        string quality;

        public static bool Has(string quality)
        {
            if (!prefabs.TryGetValue(quality ?? "", out var prefab))
            {
                prefab = Resources.Load<GameObject>("Chests3D/" + quality);
                prefabs[quality ?? ""] = prefab;
            }
            return prefab != null;
        }

        /// <summary>
        /// Creates the stage on the first call; later calls return the same one, which survives
        /// scene loads.
        /// </summary>
        public static ChestStage Get() => instance ?? (instance = new ChestStage());

        ChestStage()
        {
            root = new GameObject("Chest stage");
            root.transform.position = new Vector3(0, -500, 0);
            Object.DontDestroyOnLoad(root);
            turntable = new GameObject("Turntable").transform;
            turntable.SetParent(root.transform, false);

            Texture = new RenderTexture(1024, 1024, 24, RenderTextureFormat.ARGB32)
            {
                antiAliasing = 4,
                name = "Chest stage",
            };

            camera = new GameObject("Chest camera").AddComponent<Camera>();
            camera.transform.SetParent(root.transform, false);
            camera.transform.localPosition = new Vector3(0, 1.75f, -3.7f);
            camera.transform.LookAt(root.transform.position + new Vector3(0, 0.6f, 0));
            camera.fieldOfView = 27;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 20;
            camera.cullingMask = 1 << Layer;
            camera.clearFlags = CameraClearFlags.SolidColor;
            // The transparent clear colour leaves alpha zero around the chest, so whatever the
            // menu draws behind the texture shows through.
            camera.backgroundColor = Color.clear;
            camera.targetTexture = Texture;
            // Rendering stays off until Show.
            camera.enabled = false;

            var data = camera.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = false;
            data.renderShadows = true;

            // Only this brightest light casts shadows; the other two are dimmer and shadowless.
            Light(new Vector3(38, -32, 0), new Color(1f, 0.93f, 0.82f), 1.35f, true);
            Light(new Vector3(18, 140, 0), new Color(0.62f, 0.74f, 1f), 0.7f, false);
            Light(new Vector3(-30, 20, 0), new Color(0.9f, 0.85f, 0.8f), 0.35f, false);
        }

        void Light(Vector3 euler, Color color, float intensity, bool shadows)
        {
            var light = new GameObject("Stage light").AddComponent<Light>();
            light.transform.SetParent(root.transform, false);
            light.transform.localRotation = Quaternion.Euler(euler);
            light.type = LightType.Directional;
            light.color = color;
            light.intensity = intensity;
            // Limiting the light to layer 29 keeps these lights off the game world.
            light.cullingMask = 1 << Layer;
            light.shadows = shadows ? LightShadows.Soft : LightShadows.None;
        }

        public void Show(string chestQuality)
        {
            // Reinstantiates only when the quality changes or no ChestModel was found, so repeated
            // calls with the same quality keep the current instance and its pose.
            if (quality != chestQuality || model == null)
            {
                if (model != null) Object.Destroy(model.gameObject);
                var prefab = Resources.Load<GameObject>("Chests3D/" + chestQuality);
                var instance = Object.Instantiate(prefab, turntable);
                // Inactive children are included, so parts switched on later are still on layer 29
                // and visible to the camera.
                foreach (var t in instance.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
                model = instance.GetComponent<ChestModel>();
                quality = chestQuality;
            }
            root.SetActive(true);
            camera.enabled = true;
        }

        public void Hide()
        {
            camera.enabled = false;
            root.SetActive(false);
        }

        // open 0..1, light is the rays' colour, yaw is how far round the turntable goes.
        public void Pose(float open, Color light, float yaw)
        {
            if (model == null) return;
            // At yaw 0 the chest sits turned 28 degrees; a yaw of 28 brings the turntable to zero
            // rotation.
            turntable.localRotation = Quaternion.Euler(0, -28 + yaw, 0);
            model.Pose(open, light);
        }

        // Where the empty opening sits on the texture, chest pointing at the camera. Read off
        // the model rather than guessed at, because the opening is not where the chest's middle is.
        public Vector2 OpeningViewport
        {
            get
            {
                // Fallback point for when there is no model or no opening marker.
                if (model == null || model.opening == null) return new Vector2(0.5f, 0.45f);
                var viewport = camera.WorldToViewportPoint(model.opening.position);
                // Viewport y counts up from the bottom, so flipping it gives a fraction from the
                // top; viewport y 0.7 becomes 0.3.
                return new Vector2(viewport.x, 1f - viewport.y);
            }
        }
    }
}
