using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace BrineTix.UI
{
    /// <summary>One stage for the lobby's hero preview. It stands away from the world on layer 28, where its own camera and four lights
    /// see it. The camera renders into a texture that menus show. Lit by fixed lights of its own, because the room's own light must
    /// never reach a model on a card or in a wallet.</summary>
    public sealed class HeroPreviewStage
    {
        public const int Layer = 28;
        static HeroPreviewStage instance;

        readonly GameObject root;
        readonly Camera camera;
        readonly Transform turntable;
        readonly Light keyLight;
        readonly System.Collections.Generic.List<Light> lights = new System.Collections.Generic.List<Light>();
        (Light sun, bool sunOn, bool fog, UnityEngine.Rendering.AmbientMode mode, Color sky, Color equator, Color ground) saved;

        ActorView actor;
        bool attacking;
        float nextAttack;
        string key = "", address = "", heroShown = "", skinShown = "";
        /// <summary>
        /// int.MinValue means nothing is saved. Show saves the game's rate only the first time, so
        /// a second Show cannot save 30 over it. Hide puts it back and clears the mark.
        /// </summary>
        int savedFrameRate = int.MinValue;
        const int FrameRate = 30;
        readonly RenderTexture scene;
        bool rendered;
        /// <summary>Looked up here, where the content library and the sky both are; the preview cannot reach either.</summary>
        public static System.Func<string, string, string> AddressOf;
        System.Func<string, string, ActorView> builder;
        bool detailed;

        // The URP camera's target. The driver blits it to Texture the frame it renders.
        static int SceneResolution
        {
            get
            {
                var api = SystemInfo.graphicsDeviceType;
                bool modern = api == GraphicsDeviceType.Metal || api == GraphicsDeviceType.Vulkan;
                // Texture stays at 1024, so on Metal or Vulkan the 2048 scene is scaled down to
                // half on each side when it is blitted.
                return modern ? 2048 : 1024;
            }
        }
        public RenderTexture Texture { get; }
        public float Yaw { get; set; }

        public static HeroPreviewStage Get() { return instance != null ? instance : (instance = new HeroPreviewStage()); }

        HeroPreviewStage()
        {
            root = new GameObject("Hero preview stage");
            root.transform.position = new Vector3(0f, -800f, 0f);
            Object.DontDestroyOnLoad(root);
            root.AddComponent<Driver>().stage = this;
            turntable = new GameObject("Turntable").transform;
            turntable.SetParent(root.transform, false);

            // Square, because a model does not care which way is tall. MSAA 4x smooths the edges; colour and depth samples stay memoryless.
            scene = new RenderTexture(SceneResolution, SceneResolution, 24, RenderTextureFormat.ARGB32)
            { antiAliasing = 4, memorylessMode = RenderTextureMemoryless.Depth | RenderTextureMemoryless.MSAA, name = "Hero preview scene" };
            // No depth, and mips with trilinear filtering, so it can be shown smaller on menus.
            Texture = new RenderTexture(1024, 1024, 0, RenderTextureFormat.ARGB32)
            { useMipMap = true, autoGenerateMips = true, filterMode = FilterMode.Trilinear, name = "Hero preview stage" };

            var cameraObject = new GameObject("Hero preview camera");
            camera = cameraObject.AddComponent<Camera>();
            camera.transform.SetParent(root.transform, false);
            camera.fieldOfView = 28f;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 30f;
            // 1 << 28 selects layer 28 and no other.
            camera.cullingMask = 1 << Layer;
            camera.clearFlags = CameraClearFlags.Color;
            camera.backgroundColor = Color.clear;
            camera.targetTexture = scene;
            camera.enabled = false;
            // Every camera raises these events, so both handlers act only for the stage camera.
            // Studio(true) runs before it draws and Studio(false) after, so every other camera
            // sees the scene's own RenderSettings.
            UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += delegate (ScriptableRenderContext _, Camera c) { if (c == camera) Studio(true); };
            // Set only once the frame is finished, so Tick never blits a half-drawn scene texture
            // into Texture.
            UnityEngine.Rendering.RenderPipelineManager.endCameraRendering += delegate (ScriptableRenderContext _, Camera c) { if (c == camera) { rendered = true; Studio(false); } };
            var data = camera.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = false; // the camera renders to a texture, so core's grade never saw it; the scene is lit here
            data.renderShadows = true;
            data.requiresDepthOption = CameraOverrideOption.Off;
            data.requiresColorOption = CameraOverrideOption.Off;

            // Its own lighting, because the room's light must not reach a model on a card or in a wallet. RenderSettings
            // has one source of environment light per scene, so this camera borrows it while it renders and hands it back, byte for byte.
            keyLight = Light(new Vector3(36f, -38f, 0f), new Color(1f, 0.95f, 0.88f), 1.35f, true);
            Light(new Vector3(10f, 55f, 0f), new Color(0.80f, 0.86f, 1f), 0.38f, false);
            Light(new Vector3(28f, 152f, 0f), new Color(1f, 0.88f, 0.72f), 0.60f, false);
            Light(new Vector3(28f, -152f, 0f), new Color(0.70f, 0.80f, 1f), 0.45f, false);
            // A reflection probe of its own, so specular surfaces have a studio to reflect.
            var probe = new GameObject("Stage reflections").AddComponent<ReflectionProbe>();
            probe.transform.SetParent(root.transform, false);
            probe.mode = UnityEngine.Rendering.ReflectionProbeMode.Custom;
            probe.customBakedTexture = StudioReflections();
            probe.size = Vector3.one * 30f;
            probe.importance = 100;
            // Show switches the stage on.
            root.SetActive(false);   // cameras, lights and all, not a thing of their own until used
        }

        // A plain studio for reflections: bright above, dark below, grey all around.
        static Cubemap StudioReflections()
        {
            // Each face is 16 by 16, which is the 256 colours below, and the same array is reused
            // for every face. Once Apply has built the mips, the pixels are no longer readable.
            var map = new Cubemap(16, TextureFormat.RGBA32, true) { name = "Hero preview studio reflections" };
            var face = new Color[256];
            foreach (var f in new[] { CubemapFace.PositiveX, CubemapFace.NegativeX, CubemapFace.PositiveY, CubemapFace.NegativeY, CubemapFace.PositiveZ, CubemapFace.NegativeZ })
            {
                var color = f == CubemapFace.PositiveY ? new Color(0.42f, 0.42f, 0.44f)
                          : f == CubemapFace.NegativeY ? new Color(0.07f, 0.065f, 0.06f)
                          : new Color(0.2f, 0.21f, 0.23f);
                for (int i = 0; i < face.Length; i++) face[i] = color;
                map.SetPixels(face, f);
            }
            map.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return map;
        }

        Light Light(Vector3 euler, Color color, float intensity, bool shadows)
        {
            var light = new GameObject("Stage light").AddComponent<Light>();
            light.transform.SetParent(root.transform, false);
            light.transform.localRotation = Quaternion.Euler(euler);
            light.type = LightType.Directional;
            light.color = color;
            light.intensity = intensity;
            light.cullingMask = 1 << Layer;
            light.shadows = shadows ? LightShadows.Soft : LightShadows.None;
            light.enabled = false;
            lights.Add(light);
            return light;
        }

        void Studio(bool on)
        {
            var sun = WorldArt.Sun;
            foreach (var light in lights) light.enabled = on;
            if (on)
            {
                // Taken on every begin and given back on the matching end. With no sun, sunOn is
                // false and the restore leaves the sun untouched.
                saved = (RenderSettings.sun, sun && sun.enabled, RenderSettings.fog, RenderSettings.ambientMode,
                         RenderSettings.ambientSkyColor, RenderSettings.ambientEquatorColor, RenderSettings.ambientGroundColor);
                RenderSettings.sun = keyLight;
                if (sun) sun.enabled = false;
                RenderSettings.fog = false;
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
                RenderSettings.ambientSkyColor = new Color(0.6f, 0.61f, 0.65f);
                RenderSettings.ambientEquatorColor = new Color(0.47f, 0.44f, 0.42f);
                RenderSettings.ambientGroundColor = new Color(0.22f, 0.20f, 0.18f);
            }
            else
            {
                RenderSettings.sun = saved.sun;
                if (sun) sun.enabled = saved.sunOn;
                RenderSettings.fog = saved.fog;
                RenderSettings.ambientMode = saved.mode;
                RenderSettings.ambientSkyColor = saved.sky;
                RenderSettings.ambientEquatorColor = saved.equator;
                RenderSettings.ambientGroundColor = saved.ground;
            }
        }

        /// Shows the hero indoors, with a fixed three-quarters look that never hides a side. The model itself is built by the caller,
        /// because the lobby already knows how to dress one.
        public bool Show(string heroId, string skinId, System.Func<string, string, ActorView> build)
        {
            // One key for the pair, for example "a" and "b" give "a|b". The model is rebuilt only
            // when this changes or no model is shown.
            string next = heroId + "|" + skinId;
            if (actor == null || key != next)
            {
                DestroyActor();
                string wanted = AddressOf?.Invoke(heroId, skinId) ?? "";
                // The old address is released only when the hero or skin maps to a different file.
                if (wanted != address) BrineTix.Content.PreviewModels.Release(address);
                address = wanted;
                heroShown = heroId; skinShown = skinId; builder = build;
                BrineTix.Content.PreviewModels.Want(address);
                actor = build?.Invoke(heroId, skinId);
                key = next;
                // The key is already stored here. Because actor is null, the next Show with the
                // same ids still rebuilds, and the stage is not switched on.
                if (actor == null) return false;
                // A model whose file has already loaded is the detailed one.
                detailed = BrineTix.Content.PreviewModels.Loaded(address) != null;
                Place();
                // Clears the old hero's picture from Texture, because nothing is blitted until the
                // new model has rendered once. Only colour is cleared, and the active target is
                // put back.
                rendered = false;
                var previous = RenderTexture.active;
                RenderTexture.active = Texture;
                GL.Clear(false, true, Color.clear);
                RenderTexture.active = previous;
            }
            // Reset on every Show, even when the same hero is kept.
            Yaw = -25f;          // a little past the camera, so the three-quarters view wins
            attacking = false;
            root.SetActive(true);
            camera.enabled = true;
            if (savedFrameRate == int.MinValue)
            {
                savedFrameRate = Application.targetFrameRate;
                Application.targetFrameRate = FrameRate;     // ample for a character sheet, and it stops burning power off screen
            }
            Tick();
            return true;
        }

        void Place()
        {
            actor.transform.SetParent(turntable, false);
            actor.transform.localPosition = Vector3.zero;
            actor.transform.localRotation = Quaternion.identity;
            if (actor.taireShot) { actor.taireShot.PreviewAimSpace = actor.transform; actor.taireShot.PreviewLevelGaze = heroShown == "taire"; }
            // Inactive children are included, so parts that switch on later are still on the only
            // layer the camera and lights see.
            foreach (var t in actor.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
            Frame();
        }

        // Rebuilds the shown model once its detailed file has loaded, keeping a running attack going.
        void SwapToDetailed()
        {
            // Tried on every Tick and skipped until the file for this address has loaded. It does
            // nothing once the detailed model is shown.
            if (detailed || actor == null || string.IsNullOrEmpty(address) || BrineTix.Content.PreviewModels.Loaded(address) == null) return;
            bool wasAttacking = attacking;
            DestroyActor();
            actor = builder?.Invoke(heroShown, skinShown);
            // The key is cleared so that the next Show builds again.
            if (actor == null) { key = ""; return; }
            detailed = true;
            Place();
            // Cleared first, so Attack(true) starts the loop afresh with its timer reset. detailed
            // is already true, so the Tick it calls does not swap again.
            attacking = false;
            if (wasAttacking) Attack(true);
        }

        public BrineTix.Content.PreviewState Status(out float progress)
        {
            progress = 0f;
            // Reports None, with progress 0, when there is nothing left to load.
            if (detailed || actor == null || string.IsNullOrEmpty(address)) return BrineTix.Content.PreviewState.None;
            return BrineTix.Content.PreviewModels.State(address, out progress);
        }

        void DestroyActor()
        {
            // Destroyed immediately, so the old model and its replacement never share the
            // turntable.
            if (actor != null) { Object.DestroyImmediate(actor.gameObject); actor = null; }
            detailed = false;
        }

        /// Gives everything back: the camera stops costing a frame, the lights stop lighting, and the model bundle is released — where a
        /// bundle with nothing left holding it turns tens of MB of geometry back into headroom.
        public void Hide()
        {
            attacking = false;
            camera.enabled = false;
            root.SetActive(false);
            if (savedFrameRate != int.MinValue) { Application.targetFrameRate = savedFrameRate; savedFrameRate = int.MinValue; }
            // The bundles are released, and unused assets unloaded, only if something was shown or
            // wanted.
            if (actor != null || address != "")
            {
                DestroyActor();
                key = ""; address = ""; builder = null;
                BrineTix.Content.PreviewModels.ReleaseAll();
                Resources.UnloadUnusedAssets();
            }
        }

        void Frame()
        {
            var b = actor.visualBounds;
            // Height is never under 1, and a wide model counts as 1.1 times its widest side. For
            // example, 2 tall and 1 wide gives 2, then 2.4 after the margin. With a 28 degree view
            // that puts the camera 1.2 / tan 14° ≈ 4.8 back and 0.29 up.
            float height = Mathf.Max(b.size.y, Mathf.Max(b.size.x, b.size.z) * 1.1f, 1f);
            height *= 1.2f;       // a little of the stage above the head, so a sweep does not meet the card's edge
            float distance = height * 0.5f / Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            var look = root.transform.position + Vector3.up * b.center.y;
            camera.transform.position = look + new Vector3(0f, height * 0.12f, -distance);
            camera.transform.LookAt(look);
        }

        /// Plays its basic attack in a loop, for as long as it stays on.
        public void Attack(bool value)
        {
            attacking = value;
            // Zero lets a clip-timed model swing on the next Tick.
            nextAttack = 0f;
            if (!value && actor != null) actor.PreviewIdle();
            else if (value) Tick();
        }
        public bool Attacking => attacking;

        /// Stands the model up and turns the stage. Update order gives no guarantee about which Update fires first, which on the very
        /// first Show is the one that matters most — so the driver calls this after they have all run.
        public void Tick()
        {
            if (!detailed && actor != null) SwapToDetailed();
            if (actor == null) return;
            if (rendered)
            {
                // Only filled after the stage camera has finished rendering into the scene texture.
                Graphics.Blit(scene, Texture);
                rendered = false;
            }
            // The extra 180 turns the model's front toward the camera, which stands on the
            // negative z side. A Yaw of -25 gives 155 degrees.
            turntable.localRotation = Quaternion.Euler(0f, 180f + Yaw, 0f);
            if (attacking && !Swinging())
            {
                actor.Attack(actor.transform.position + actor.transform.forward * 3f, 0f, false);
                // The clip's length times the next swing, or one second when there is no clip.
                nextAttack = Time.time + (actor.animationPlayer != null && actor.animationPlayer.clip != null ? actor.animationPlayer.clip.length : 1f);
            }
        }

        bool Swinging()
        {
            if (actor.heroAnimation) return actor.heroAnimation.IsAttacking;
            if (actor.taireShot) return actor.taireShot.IsShooting;
            if (actor.miraThrow) return actor.miraThrow.IsThrowing;
            if (actor.plagueVisual) return actor.plagueVisual.IsAttacking;
            if (actor.shotVisual) return actor.shotVisual.IsShooting;
            // Anything else waits out its clip's length before the next swing.
            return Time.time < nextAttack;
        }
        /// <summary>
        /// Runs after other scripts' LateUpdate, so the model is turned and blitted after they have
        /// moved it.
        /// </summary>
        [DefaultExecutionOrder(10000)]
        sealed class Driver : MonoBehaviour { public HeroPreviewStage stage; void LateUpdate() { stage?.Tick(); } }
    }
}
