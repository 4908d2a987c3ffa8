// Stand-in for the engine API: render pipeline types (UnityEngine.Rendering and the Universal
// pipeline's UnityEngine.Rendering.Universal). Nothing renders: settings are plain values kept as
// set, and the camera rendering events are never raised, as on a player with a null device.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
    public enum ShadowCastingMode { Off, On }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3 }
    public enum RenderQueue { GeometryLast = 2500 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum BlendMode { Zero, One, SrcAlpha = 5 }

    public struct SphericalHarmonicsL2
    {
        Color ambient;
        public void AddAmbientLight(Color color) => ambient += color;
        public void AddDirectionalLight(Vector3 direction, Color color, float intensity) => ambient += color * intensity;
    }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering, endCameraRendering;
    }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>The quality level's pipeline, else the default one; none is set here.</summary>
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline ? QualitySettings.renderPipeline : defaultRenderPipeline;
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
    }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;
        public VolumeParameter(T value) { this.value = value; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public sealed class MinFloatParameter : VolumeParameter<float>
    {
        public float min;
        public MinFloatParameter(float value, float min) : base(value) { this.min = min; }
    }

    public abstract class VolumeComponent : ScriptableObject
    {
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var component = CreateInstance<T>();
            components.Add(component);
            return component;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority, weight = 1;
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter intensity = new MinFloatParameter(0, 0);
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public int shadowCascadeCount { get; set; } = 4;
        public float shadowDistance { get; set; } = 150;
        public float renderScale { get; set; } = 1;
    }

    public sealed class UniversalAdditionalLightData : MonoBehaviour
    {
        public const int AdditionalLightsShadowResolutionTierLow = 0, AdditionalLightsShadowResolutionTierMedium = 1, AdditionalLightsShadowResolutionTierHigh = 2;
        public int additionalLightsShadowResolutionTier { get; set; } = AdditionalLightsShadowResolutionTierHigh;
    }

    public enum CameraRenderType { Base }
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing }
    public enum AntialiasingQuality { Low, Medium, High }
    public enum CameraOverrideOption { Off, UsePipelineSettings = 2 }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public CameraRenderType renderType { get; set; }
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public bool dithering { get; set; }
        public bool stopNaN { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
    }

    public static class LightExtensions
    {
        public static UniversalAdditionalLightData GetUniversalAdditionalLightData(this Light light) =>
            light.GetComponent<UniversalAdditionalLightData>() is { } data && data ? data : light.gameObject.AddComponent<UniversalAdditionalLightData>();
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() is { } data && data ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}
