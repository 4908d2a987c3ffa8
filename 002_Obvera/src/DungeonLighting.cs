/*
 * Switches the scene's render settings to a fixed dungeon look and puts the previous values back
 * afterwards, and marks dungeon enemy positions in the editor. Activate records the sun, the world
 * light's enabled flag, ambient, reflection and fog settings once, hides that world light and
 * calls Apply. Update then reapplies the fields every frame, so inspector edits show at once.
 * OnDisable restores the recorded values and clears the active flag, so a later Activate records
 * fresh values. In edit mode the look is also previewed while this object's scene is the active
 * scene, even without Activate.
 */
using Obvera.Dedicated;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Obvera
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [AddComponentMenu("Obvera/PvE/Освещение подземелья")]
    public sealed class DungeonLighting : MonoBehaviour
    {
        [Tooltip("Общий направленный свет. Направление, яркость и тени редактируются на самом Light.")]
        public Light mainLight;
        [Tooltip("Равномерная подсветка пола, стен и персонажей, независимая от времени суток.")]
        public Color ambientColor = new(0.55f, 0.60f, 0.68f);
        [Range(0f,1f)] public float reflectionIntensity = 0.30f;
        public bool fog = true;
        public Color fogColor = new(0.14f, 0.18f, 0.24f);
        [Range(0f,.04f)] public float fogDensity = .003f;

        bool active;
        bool previousLightEnabled;
        bool previousFog;
        Light previousSun;
        Light previousLight;
        UnityEngine.Rendering.AmbientMode previousAmbientMode;
        Color previousAmbient;
        Color previousSky;
        Color previousEquator;
        Color previousGround;
        Color previousFogColor;
        UnityEngine.Rendering.SphericalHarmonicsL2 previousProbe;
        FogMode previousFogMode;
        float previousReflection;
        float previousFogDensity;
        /// <summary>
        /// The record is taken only on the first call, so calling again while active cannot save
        /// dungeon values over the world's originals. worldLight may be null, which records it as
        /// disabled. It is switched off only when it is not mainLight itself.
        /// </summary>
        public void Activate(Light worldLight)
        {
            if(!active)
            {
                previousSun=RenderSettings.sun;
                previousLight=worldLight;
                previousLightEnabled=worldLight&&worldLight.enabled;
                previousAmbientMode=RenderSettings.ambientMode;
                previousAmbient=RenderSettings.ambientLight;
                previousSky=RenderSettings.ambientSkyColor;
                previousEquator=RenderSettings.ambientEquatorColor;
                previousGround=RenderSettings.ambientGroundColor;
                previousProbe=RenderSettings.ambientProbe;
                previousReflection=RenderSettings.reflectionIntensity;
                previousFog=RenderSettings.fog;
                previousFogMode=RenderSettings.fogMode;
                previousFogColor=RenderSettings.fogColor;
                previousFogDensity=RenderSettings.fogDensity;
                active=true;
            }
            if(previousLight&&previousLight!=mainLight)previousLight.enabled=false;
            Apply();
        }
        /// <summary>
        /// Flat ambient mode takes one colour, so the ambient probe is rebuilt from the linear form
        /// of that colour to light probe-lit objects the same way. Fog is forced to exponential
        /// squared, which uses fogDensity, so small values such as 0.003 already give visible haze.
        /// </summary>
        public void Apply()
        {
            RenderSettings.sun=mainLight;
            RenderSettings.ambientMode=UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight=ambientColor;
            var probe=default(UnityEngine.Rendering.SphericalHarmonicsL2);
            probe.AddAmbientLight(ambientColor.linear);
            RenderSettings.ambientProbe=probe;
            RenderSettings.reflectionIntensity=reflectionIntensity;
            RenderSettings.fog=fog;
            RenderSettings.fogMode=FogMode.ExponentialSquared;
            RenderSettings.fogColor=fogColor;
            RenderSettings.fogDensity=fogDensity;
        }
        void Update()
        {
            // In play mode this runs only after Activate. In the editor it previews only when this
            // object's scene is the active one, so extra scenes loaded alongside do not replace
            // its lighting.
            if(active||(!Application.isPlaying&&gameObject.scene==SceneManager.GetActiveScene()))Apply();
        }
        void OnDisable()
        {
            // Nothing was recorded unless Activate ran, so restoring then would overwrite the
            // current settings with default field values.
            if(!active)return;
            active=false;
            RenderSettings.sun=previousSun;
            if(previousLight)previousLight.enabled=previousLightEnabled;
            RenderSettings.ambientMode=previousAmbientMode;
            RenderSettings.ambientLight=previousAmbient;
            RenderSettings.ambientSkyColor=previousSky;
            RenderSettings.ambientEquatorColor=previousEquator;
            RenderSettings.ambientGroundColor=previousGround;
            RenderSettings.ambientProbe=previousProbe;
            RenderSettings.reflectionIntensity=previousReflection;
            RenderSettings.fog=previousFog;
            RenderSettings.fogMode=previousFogMode;
            RenderSettings.fogColor=previousFogColor;
            RenderSettings.fogDensity=previousFogDensity;
        }
    }

    [AddComponentMenu("Obvera/PvE/Моб подземелья")]
    public sealed class DungeonMobPlacement : MonoBehaviour
    {
        public string spawnId;
        public string packId;
        public MobArchetype type;
        public bool required=true;
        /// <summary>
        /// Required spawns are drawn orange and optional ones red: a wire sphere one unit above the
        /// pivot and a two-unit ray showing which way the mob faces.
        /// </summary>
        void OnDrawGizmos()
        {
            Gizmos.color=required?new Color(1f,.5f,.15f):Color.red;
            Gizmos.DrawWireSphere(transform.position+Vector3.up,.8f);
            Gizmos.DrawRay(transform.position,transform.forward*2f);
        }
    }
}
