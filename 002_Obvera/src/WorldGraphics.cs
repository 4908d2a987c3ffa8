/*
 * Gives each loaded client scene that contains a base game camera a shared post-processing and
 * lighting setup. Before the first scene loads, Bootstrap hooks scene loading and camera
 * rendering. SceneLoaded then finds or creates one WorldGraphics per qualifying scene, hands it
 * the first directional light and day/night schedule, and calls Apply. Apply installs a
 * low-priority global volume, lights the active scene and configures its cameras. The static
 * scenes map links each scene to its component, so the per-camera hook can choose the right
 * profile and sharpness, or fall back to the default profile. WorldGraphicsProfile holds desktop
 * and browser settings and turns a daylight factor into sun, ambient, reflection and fog values.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Obvera
{
    /// <summary>
    /// Enables post processing on every world camera of a client scene.
    /// Desktop renders the authored desktop profile; a browser pipeline
    /// selects its lightweight profile.
    /// </summary>
    [ExecuteAlways, DisallowMultipleComponent, DefaultExecutionOrder(-200)]
    [AddComponentMenu("Obvera/Общая графика карты")]
    public sealed class WorldGraphics : MonoBehaviour
    {
        /// <summary>
        /// Holds one entry per scene, written by Apply and removed in OnDisable only by its owner.
        /// ResetHooks clears it at subsystem registration, so entries from an earlier play session
        /// are not reused.
        /// </summary>
        static readonly Dictionary<Scene, WorldGraphics> scenes = new();

        public WorldGraphicsProfile profile;
        /// <summary>Lets a complete hand-authored map keep its own lighting programme.</summary>
        [Tooltip("Выключить, если карта полностью задаёт освещение собственной системой.")]
        public bool applySharedLighting = true;
        public Light sun;
        public DayNightCycle dayNight;
        /// <summary>
        /// Stays serialized so the same volume is found again. Apply also reuses any existing
        /// Volume before adding one.
        /// </summary>
        [SerializeField, HideInInspector] Volume baseline;
        /// <summary>
        /// Runtime-only volume that zeroes bloom when the client setting disables it. It is created
        /// in Update and destroyed, with its profile, in OnDestroy.
        /// </summary>
        Volume bloomOverride;
        VolumeProfile overrideProfile;
        Bloom bloom;

        /// <summary>
        /// False under a null graphics device, such as a run with no graphics. Every entry point
        /// then returns early.
        /// </summary>
        public static bool CanRender => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
        public static bool IsClientScene(Scene scene)
        {
            // Only loaded, valid scenes outside the DedicatedServer, Backups and _Recovery folders
            // count, so those scenes get no graphics setup.
            return scene.IsValid() && scene.isLoaded
                && !scene.path.Contains("/DedicatedServer/") && !scene.path.Contains("/Backups/")
                && !scene.path.Contains("/_Recovery/");
        }

        void OnEnable()
        {
            if (!CanRender)
                return;
            // Falls back to the profile loaded from Resources. If that is missing too, later calls
            // return early on the null profile.
            if (!profile)
                profile = WorldGraphicsProfile.Default;
            InstallCameraHook();
            Apply();
        }

        void Update()
        {
            if (!CanRender || !profile)
                return;
            if (Application.isPlaying)
            {
                ClientGraphics.UpdatePipeline();
                // Built once. Its top priority lets its zero bloom intensity override bloom from
                // any other volume.
                if (!ClientGraphics.Bloom && !bloomOverride)
                {
                    overrideProfile = ScriptableObject.CreateInstance<VolumeProfile>();
                    bloom = overrideProfile.Add<Bloom>();
                    bloom.intensity.Override(0);
                    bloomOverride = gameObject.AddComponent<Volume>();
                    bloomOverride.priority = float.MaxValue;
                    bloomOverride.isGlobal = true;
                    bloomOverride.sharedProfile = overrideProfile;
                }
                // Its enabled state is kept opposite to the bloom setting, so toggling the option
                // at run time takes effect the next frame.
                if (bloomOverride && bloomOverride.enabled == ClientGraphics.Bloom)
                    bloomOverride.enabled = !ClientGraphics.Bloom;
            }
            // Follows a switch between the desktop and browser pipelines by swapping the volume
            // profile.
            if (baseline && baseline.sharedProfile != profile.PostProcessing)
                baseline.sharedProfile = profile.PostProcessing;
            // Without a day/night schedule, the active scene is held at full daylight with sun arc
            // 1 on every frame.
            if (applySharedLighting && !dayNight &&
                gameObject.scene == SceneManager.GetActiveScene())
                profile.ApplyLighting(sun, 1, 1);
        }

        public void Apply()
        {
            // Non-client scenes return here, so they never enter the scenes map.
            if (!CanRender || !profile || !IsClientScene(gameObject.scene)) return;
            scenes[gameObject.scene] = this;
            if (!baseline) baseline = GetComponent<Volume>();
            if (!baseline) baseline = gameObject.AddComponent<Volume>();
            baseline.enabled = true;
            baseline.isGlobal = true;
            // Priority -100 lets any map volume with a higher priority override this shared
            // baseline.
            baseline.priority = -100;
            baseline.weight = 1;
            baseline.sharedProfile = profile.PostProcessing;
            // The schedule receives this profile, or null when shared lighting is off.
            if (dayNight) dayNight.graphicsProfile = applySharedLighting ? profile : null;
            // Only the active scene writes lighting, because RenderSettings belong to the active
            // scene.
            if (applySharedLighting && gameObject.scene == SceneManager.GetActiveScene())
            {
                if (dayNight) dayNight.Apply();
                else profile.ApplyLighting(sun, 1, 1);
            }

            // Inactive cameras are included so they are already set up when enabled.
            foreach (GameObject root in gameObject.scene.GetRootGameObjects())
                foreach (Camera camera in root.GetComponentsInChildren<Camera>(true))
                    ConfigureCamera(camera, profile);
        }

        public static bool IsWorldCamera(Camera camera)
        {
            // Rejects non-game cameras, cameras rendering to a texture unless tagged MainCamera,
            // and cameras outside client scenes.
            if (!camera || camera.cameraType != CameraType.Game ||
                (camera.targetTexture && !camera.CompareTag("MainCamera")) ||
                !IsClientScene(camera.gameObject.scene)) return false;
            UniversalAdditionalCameraData data = camera.GetComponent<UniversalAdditionalCameraData>();
            // Overlay cameras are excluded. A camera with no URP data counts as a base camera.
            return !data || data.renderType == CameraRenderType.Base;
        }

        public static void ConfigureCamera(Camera camera, WorldGraphicsProfile settings)
        {
            if (!settings || !IsWorldCamera(camera)) return;
            // Unlike the lookup in IsWorldCamera, this adds the URP camera data if it is absent.
            UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = true;
            data.renderShadows = ClientGraphics.Shadows > 0;
            // Off when the client disables antialiasing. Otherwise it uses FXAA on the browser
            // pipeline and SMAA on desktop.
            data.antialiasing = !ClientGraphics.Antialiasing ? AntialiasingMode.None
                : settings.Browser ? AntialiasingMode.FastApproximateAntialiasing
                : AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            data.antialiasingQuality = settings.Browser ? AntialiasingQuality.Medium : AntialiasingQuality.High;
            data.dithering = true;
            data.stopNaN = true;
            camera.allowHDR = true;
            // Ensures the Default layer, bit 0, is in the volume mask.
            data.volumeLayerMask |= 1;
        }

        public static void InstallCameraHook()
        {
            // Removing the handler first keeps it registered once, however often this runs.
            RenderPipelineManager.beginCameraRendering -= BeforeCamera;
            RenderPipelineManager.beginCameraRendering += BeforeCamera;
        }

        static void BeforeCamera(ScriptableRenderContext context, Camera camera)
        {
            // Runs before every camera render. A scene with no registered entry uses the default
            // profile.
            scenes.TryGetValue(camera.gameObject.scene, out WorldGraphics entry);
            WorldGraphicsProfile settings = entry && entry.profile ? entry.profile : WorldGraphicsProfile.Default;
            bool world = settings && IsWorldCamera(camera);
            ClientGraphics.PrepareCamera(world);
            // Sharpness is 0 for non-world cameras or when the client turns it off. Otherwise it
            // is the profile's browser or desktop value.
            Shader.SetGlobalFloat("_WorldGraphicsSharpness",
                world && ClientGraphics.Sharpness ? (settings.Browser ? settings.browserSharpness : settings.desktopSharpness) : 0);
            // Configuring on every render picks up changed client settings, such as shadows or
            // antialiasing.
            if (world) ConfigureCamera(camera, settings);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetHooks()
        {
            // Unhooks both static handlers, so Bootstrap re-adds them exactly once at
            // BeforeSceneLoad.
            scenes.Clear();
            SceneManager.sceneLoaded -= SceneLoaded;
            RenderPipelineManager.beginCameraRendering -= BeforeCamera;
        }

        void OnDisable()
        {
            // The entry is removed only if it is this component, so another instance in the scene
            // cannot unregister the active one.
            if (scenes.TryGetValue(gameObject.scene, out WorldGraphics entry) && entry == this)
                scenes.Remove(gameObject.scene);
            if (baseline) baseline.enabled = false;
            if (bloomOverride) bloomOverride.enabled = false;
        }

        void OnDestroy()
        {
            // The volume, bloom override and profile are created at run time, so they are
            // destroyed here with the component.
            if (bloomOverride) Destroy(bloomOverride);
            if (bloom) Destroy(bloom);
            if (overrideProfile) Destroy(overrideProfile);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap()
        {
            if (!CanRender) return;
            InstallCameraHook();
            SceneManager.sceneLoaded += SceneLoaded;
        }

        static void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!IsClientScene(scene) || !CanRender) return;
            WorldGraphics entry = null;
            Light sun = null;
            DayNightCycle schedule = null;
            bool world = false;
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                // The first WorldGraphics, schedule and directional light found across the roots
                // are used. Later ones are ignored.
                if (!entry) entry = root.GetComponentInChildren<WorldGraphics>(true);
                if (!schedule) schedule = root.GetComponentInChildren<DayNightCycle>(true);
                foreach (Camera camera in root.GetComponentsInChildren<Camera>(true))
                    world |= IsWorldCamera(camera);
                foreach (Light light in root.GetComponentsInChildren<Light>(true))
                    if (light.type == LightType.Directional && !sun) sun = light;
            }
            // Scenes without a base world camera get no component and no setup.
            if (!world) return;
            if (!entry)
            {
                var holder = new GameObject("Графика мира · общий профиль");
                // Moving the holder into the loaded scene, rather than the active one, ties it to
                // that scene.
                SceneManager.MoveGameObjectToScene(holder, scene);
                entry = holder.AddComponent<WorldGraphics>();
            }
            // Both fields are always overwritten with what the scene search found, even when that
            // is null.
            entry.sun = sun;
            entry.dayNight = schedule;
            entry.Apply();
        }
    }

    [CreateAssetMenu(menuName = "Obvera/Общая графика мира")]
    public sealed class WorldGraphicsProfile : ScriptableObject
    {
        public const string ResourcePath = "Graphics/WorldGraphics";
        /// <summary>
        /// Loaded from Resources on first access. A missing asset leaves it null, and the load is
        /// retried on the next access.
        /// </summary>
        static WorldGraphicsProfile cached;
        public static WorldGraphicsProfile Default
        {
            get
            {
                if (!cached) cached = Resources.Load<WorldGraphicsProfile>(ResourcePath);
                return cached;
            }
        }

        [Header("Общие профили всех карт")]
        public VolumeProfile desktopPostProcessing;
        public VolumeProfile browserPostProcessing;
        public UniversalRenderPipelineAsset browserPipeline;
        [Range(0, 0.6f)] public float desktopSharpness = 0.22f;
        [Range(0, 0.6f)] public float browserSharpness = 0.16f;

        [Header("День / ночь — только отображение серверного времени")]
        public Color daySun = new(1, 0.94f, 0.83f);
        public Color nightSun = new(0.45f, 0.59f, 0.88f);
        public Color daySky = new(0.55f, 0.65f, 0.78f);
        public Color dayHorizon = new(0.46f, 0.47f, 0.45f);
        public Color dayGround = new(0.25f, 0.27f, 0.24f);
        public Color nightSky = new(0.23f, 0.30f, 0.43f);
        public Color nightHorizon = new(0.18f, 0.22f, 0.30f);
        public Color nightGround = new(0.10f, 0.13f, 0.19f);
        [Range(0, 3)] public float daySunIntensity = 1.15f;
        [Range(0, 1)] public float nightSunIntensity = 0.24f;
        [Range(0, 1)] public float shadowStrength = 0.85f;

        [Header("Воздушная перспектива")]
        public Color dayFog = new(0.30f, 0.38f, 0.43f);
        public Color nightFog = new(0.065f, 0.09f, 0.14f);
        [Range(0, 0.04f)] public float dayFogDensity = 0.0045f;
        [Range(0, 0.04f)] public float nightFogDensity = 0.012f;

        [Header("Бюджет теней фонарей")]
        [Range(0, 8)] public int desktopShadowedLanterns = 4;
        [Range(0, 4)] public int browserShadowedLanterns = 2;

        /// <summary>
        /// Decided by ClientGraphics from browserPipeline. It selects post-processing, lantern
        /// shadow budget, antialiasing and sharpness.
        /// </summary>
        public bool Browser => ClientGraphics.IsBrowserPipeline(browserPipeline);
        public VolumeProfile PostProcessing => Browser ? browserPostProcessing : desktopPostProcessing;
        public int ShadowedLanterns => Browser ? browserShadowedLanterns : desktopShadowedLanterns;

        /// <summary>
        /// daylight runs from 0 for night values to 1 for day values, and Lerp clamps anything
        /// outside that range. With updateAmbient false, only sun intensity and shadow mode change.
        /// </summary>
        public void ApplyLighting(Light sun, float daylight, float sunArc, bool updateAmbient = true)
        {
            if (sun)
            {
                if (updateAmbient) sun.color = Color.Lerp(nightSun, daySun, daylight);
                // sunArc adds only to the day end. With default values, daylight 1 and sunArc 1
                // give 1.15 + 0.18 = 1.33, and daylight 0.5 with sunArc 0 gives about 0.695.
                sun.intensity = Mathf.Lerp(nightSunIntensity, daySunIntensity + 0.18f * sunArc, daylight);
                // Writes only on a change, so the shadow mode is not reset on every call.
                if (sun.shadows != ClientGraphics.SunShadows) sun.shadows = ClientGraphics.SunShadows;
                if (updateAmbient) sun.shadowStrength = shadowStrength;
            }
            if (!updateAmbient) return;
            Color skyColor = Color.Lerp(nightSky, daySky, daylight);
            Color horizon = Color.Lerp(nightHorizon, dayHorizon, daylight);
            Color ground = Color.Lerp(nightGround, dayGround, daylight);
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = skyColor;
            RenderSettings.ambientEquatorColor = horizon;
            RenderSettings.ambientGroundColor = ground;
            // The probe is built from the same three colours in linear space, so the probe ambient
            // matches the trilight colours set above.
            var probe = new SphericalHarmonicsL2();
            probe.AddAmbientLight(horizon.linear * 0.75f);
            probe.AddDirectionalLight(Vector3.up, skyColor.linear, 0.65f);
            probe.AddDirectionalLight(Vector3.down, ground.linear, 0.35f);
            RenderSettings.ambientProbe = probe;
            // Reflections dim from 0.45 by day to 0.10 at night.
            RenderSettings.reflectionIntensity = Mathf.Lerp(0.10f, 0.45f, daylight);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = Color.Lerp(nightFog, dayFog, daylight);
            // With defaults, fog density runs from 0.012 at night to 0.0045 by day.
            RenderSettings.fogDensity = Mathf.Lerp(nightFogDensity, dayFogDensity, daylight);
        }
    }
}
