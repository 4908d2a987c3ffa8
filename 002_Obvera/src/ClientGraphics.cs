/*
 * Keeps the client graphics settings and puts them into effect by swapping in a runtime copy of
 * the active URP asset. Apply only stores clamped values and marks them pending. UpdatePipeline
 * must then build or update the copy, and PrepareCamera switches its render scale per camera, so
 * only world cameras are scaled. When no setting needs the copy, it is destroyed and the previous
 * quality pipeline comes back. Reset does the same on quit and at subsystem registration.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Obvera
{
    // The browser table's rendered macro-resolution setting becomes a scene-only viewport scale.
    public static class ClientGraphics
    {
        internal const int NearShadowDistance = 40;
        internal static int Lighting { get; private set; } = 2;         // 0 Дневное, 1 Облегчённое, 2 Фантастика
        internal static int Shadows { get; private set; } = 3;          // 0 Выключено, 1 Быстро, 2 Качественно, 3 Планетарная
        internal static bool AmbientOcclusion { get; private set; } = true;
        internal static bool Bloom { get; private set; } = true;
        internal static bool Antialiasing { get; private set; } = true;
        internal static bool Sharpness { get; private set; } = true;
        private static float worldScale = 1f;
        private static UniversalRenderPipelineAsset original, runtime;
        private static RenderPipelineAsset previousQualityPipeline;
        private static bool nearShadows, pending;

        internal static LightShadows SunShadows =>
                Shadows == 0 ? LightShadows.None : Shadows == 1 ? LightShadows.Hard : LightShadows.Soft;

        public static void Apply(int lighting, int shadows, bool ambientOcclusion, bool bloom,
                bool antialiasing, bool sharpness, int scenePercent = 100, bool shortShadows = false)
        {
            // Ignored outside play mode or when WorldGraphics cannot render, so nothing becomes
            // pending.
            if (!Application.isPlaying || !WorldGraphics.CanRender) return;
            // Removing the handler before adding it keeps a single quitting handler across
            // repeated Apply calls.
            Application.quitting -= Reset;
            Application.quitting += Reset;
            Lighting = Mathf.Clamp(lighting, 0, 2);
            Shadows = Mathf.Clamp(shadows, 0, 3);
            AmbientOcclusion = ambientOcclusion;
            Bloom = bloom;
            Antialiasing = antialiasing;
            Sharpness = sharpness;
            // Scene percent is clamped to 75..100: 60 becomes 0.75 and 120 becomes 1.0.
            worldScale = Mathf.Clamp(scenePercent, 75, 100) / 100f;
            // Short shadows count only when shadows are on.
            nearShadows = shortShadows && Shadows > 0;
            pending = true;
        }

        /// <summary>
        /// True when the browser asset is active itself, or when the active pipeline is the runtime
        /// copy made from it.
        /// </summary>
        internal static bool IsBrowserPipeline(UniversalRenderPipelineAsset browser) =>
                browser && (GraphicsSettings.currentRenderPipeline == browser
                        || (runtime && GraphicsSettings.currentRenderPipeline == runtime && original == browser));

        internal static void UpdatePipeline()
        {
            // The pending flag is cleared first, so each Apply is put into effect once.
            if (!pending) return;
            pending = false;
            var directShadows = Shadows == 1 || Shadows == 2;
            // Shadow levels 0 and 3 at full scale with no near limit need no copy.
            if (!directShadows && !nearShadows && worldScale == 1f) { RestorePipeline(); return; }
            // The original is captured once, with the first copy, so later updates always start
            // from the untouched asset's values.
            if (!runtime)
            {
                original = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
                if (!original) return;
                previousQualityPipeline = QualitySettings.renderPipeline;
                runtime = Object.Instantiate(original);
                runtime.hideFlags = HideFlags.DontSave;
            }
            var resolution = original.mainLightShadowmapResolution;
            var cascades = original.shadowCascadeCount;
            // Levels 1 and 2 cap the shadow map at 512 or 1024 and use one cascade; for example,
            // 2048 at level 1 becomes 512. Level 3 keeps the asset's values.
            if (directShadows) { resolution = Mathf.Min(resolution, Shadows == 1 ? 512 : 1024); cascades = 1; }
            runtime.mainLightShadowmapResolution = resolution;
            runtime.shadowCascadeCount = cascades;
            // Near shadows limit the distance to 40, never beyond the original distance.
            runtime.shadowDistance = nearShadows ? Mathf.Min(NearShadowDistance, original.shadowDistance) : original.shadowDistance;
            runtime.renderScale = worldScale;
            if (QualitySettings.renderPipeline != runtime) QualitySettings.renderPipeline = runtime;
        }

        internal static void PrepareCamera(bool world)
        {
            // Without a copy, or at full scale, there is no scale to switch.
            if (!runtime || worldScale == 1f) return;
            var scale = world ? worldScale : 1f;
            if (runtime.renderScale != scale) runtime.renderScale = scale;
        }

        private static void RestorePipeline()
        {
            if (runtime)
            {
                // The quality pipeline is restored only if it still points to the copy.
                if (QualitySettings.renderPipeline == runtime) QualitySettings.renderPipeline = previousQualityPipeline;
                Object.Destroy(runtime);
            }
            runtime = null;
            original = null;
            previousQualityPipeline = null;
        }

        /// <summary>
        /// Also runs at subsystem registration, before the first scene loads, so the static state
        /// starts from the defaults.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Application.quitting -= Reset;
            RestorePipeline();
            Lighting = 2;
            Shadows = 3;
            worldScale = 1f;
            nearShadows = false;
            AmbientOcclusion = Bloom = Antialiasing = Sharpness = true;
            pending = false;
        }
    }
}
