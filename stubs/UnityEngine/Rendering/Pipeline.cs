// Stand-in for Unity's scriptable render pipeline core (UnityEngine.Rendering: RenderPipelineManager, volumes and
// their parameters) and the Universal Render Pipeline package (com.unity.render-pipelines.universal: the pipeline
// asset, the camera data and the post-processing effects the game sets), and UnityEngine.U2D. Plain value holders:
// no pipeline renders.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }

    /// <summary>The context a camera renders with; there is nothing to submit.</summary>
    public partial struct ScriptableRenderContext { }

    public static partial class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        /// <summary>
        /// Unity raises beginCameraRendering and endCameraRendering from the render pipeline for
        /// each camera it draws. In this stub they fire only when BeginCamera or EndCamera is
        /// called, and the context passed is always the default struct.
        /// </summary>
        internal static void BeginCamera(Camera camera) => beginCameraRendering?.Invoke(default, camera);
        internal static void EndCamera(Camera camera) => endCameraRendering?.Invoke(default, camera);
    }

    public abstract partial class RenderPipelineAsset : ScriptableObject { }

    public static partial class GraphicsSettings
    {
        private static RenderPipelineAsset s_Default;
        /// <summary>The project's pipeline asset: URP's, with its default settings.</summary>
        public static RenderPipelineAsset defaultRenderPipeline { get => s_Default ??= ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>(); set => s_Default = value; }
        /// <summary>
        /// Unity's currentRenderPipeline takes the active quality level's pipeline asset when one
        /// is set, and falls back to the default asset otherwise. This stub ignores quality levels
        /// and always returns defaultRenderPipeline.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    public abstract partial class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public partial class VolumeParameter<T> : VolumeParameter
    {
        public VolumeParameter(T value = default, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public virtual T value { get; set; }
        /// <summary>Sets the value and marks it overridden.</summary>
        public void Override(T x) { overrideState = true; value = x; }
        public static implicit operator T(VolumeParameter<T> prop) => prop.value;
    }

    public partial class IntParameter : VolumeParameter<int> { public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { } }
    public partial class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    public partial class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { } }

    /// <summary>A float kept within [min, max].</summary>
    public partial class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => base.value; set => base.value = Mathf.Clamp(value, min, max); }
    }

    public partial class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => base.value; set => base.value = Mathf.Max(value, min); }
    }

    public partial class ClampedIntParameter : IntParameter
    {
        public int min, max;
        public ClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override int value { get => base.value; set => base.value = Mathf.Clamp(value, min, max); }
    }

    public partial class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public sealed partial class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>Adds a new effect of that type; a profile holds at most one of each.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            // The overrides argument is ignored here, so each parameter of the new component keeps
            // the override state its field was built with. Unity's Add sets every parameter of the
            // new component to that override state.
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            var c = ScriptableObject.CreateInstance<T>();
            components.Add(c);
            return c;
        }

        public bool Has<T>() where T : VolumeComponent => components.Exists(c => c is T);

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = (T)components.Find(c => c is T);
            return component != null;
        }
    }

    public partial class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public VolumeProfile profile { get; set; }
    }
}

namespace UnityEngine
{
    public static partial class SystemInfo
    {
        /// <summary>The headless player has no graphics device, as Unity's -nographics player reports.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }
}

namespace UnityEngine.U2D
{
    /// <summary>A sprite atlas asset (the game names the namespace only).</summary>
    public partial class SpriteAtlas : Object { }
}

namespace UnityEngine.Rendering.Universal
{
    public enum BloomDownscaleMode { Half = 0, Quarter = 1 }
    public enum TonemappingMode { None = 0, Neutral = 1, ACES = 2 }
    public enum CameraOverrideOption { Off = 0, On = 1, UsePipelineSettings = 2 }

    public partial class DownscaleParameter : VolumeParameter<BloomDownscaleMode> { public DownscaleParameter(BloomDownscaleMode value, bool overrideState = false) : base(value, overrideState) { } }
    public partial class TonemappingModeParameter : VolumeParameter<TonemappingMode> { public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { } }

    public sealed partial class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public ColorParameter tint = new ColorParameter(Color.white);
        public DownscaleParameter downscale = new DownscaleParameter(BloomDownscaleMode.Half);
        public ClampedIntParameter maxIterations = new ClampedIntParameter(6, 2, 8);
    }

    public sealed partial class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        public ClampedFloatParameter hueShift = new ClampedFloatParameter(0f, -180f, 180f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed partial class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public sealed partial class SplitToning : VolumeComponent
    {
        public ColorParameter shadows = new ColorParameter(Color.grey);
        public ColorParameter highlights = new ColorParameter(Color.grey);
        public ClampedFloatParameter balance = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed partial class WhiteBalance : VolumeComponent
    {
        public ClampedFloatParameter temperature = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter tint = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed partial class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
    }

    public partial class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public int msaaSampleCount { get; set; } = 1;
        public float shadowDistance { get; set; } = 50f;
        public int mainLightShadowmapResolution { get; set; } = 2048;
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera))]
    public partial class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
    }

    public static partial class CameraExtensions
    {
        /// <summary>The camera's URP data, added when it has none.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
