/*
 * Sets one lantern's light and glow for a given darkness each time its owner calls Apply. In play
 * mode both follow a slow two-sine flicker. The light is enabled only within 130 units of the
 * camera and when the caller grants a budget slot. Its soft shadows follow the shadows flag. A
 * glow renderer with the fixed name checked below is turned to face the camera, and every glow
 * gets its tint through a property block.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Obvera
{
    /// <summary>
    /// Клиентское поведение светильника: яркость по темноте, лёгкое мерцание,
    /// тени и отключение источника вдали от камеры.
    /// </summary>
    [ExecuteAlways]
    public class LanternLight : MonoBehaviour
    {
        public Light source;
        public Renderer glow;
        public float intensity = 35;
        MaterialPropertyBlock properties;
        UniversalAdditionalLightData shadowData;
        Renderer cachedGlow;
        bool billboard;

        public void Apply(float darkness, bool shadows, Camera camera, bool lightBudget = true)
        {
            Vector3 position = transform.position;
            float flicker = Application.isPlaying
                ? 1 + 0.035f * Mathf.Sin(Time.time * 6.3f + position.x) + 0.018f * Mathf.Sin(Time.time * 10.7f + position.z)
                : 1;
            if (source)
            {
                // The URP additional light data is fetched once and then cached.
                if (!shadowData)
                    shadowData = source.GetUniversalAdditionalLightData();
                // The medium shadow resolution tier is forced in play mode only, and the value is
                // written only when it differs.
                if (Application.isPlaying && shadowData.additionalLightsShadowResolutionTier != UniversalAdditionalLightData.AdditionalLightsShadowResolutionTierMedium)
                    shadowData.additionalLightsShadowResolutionTier = UniversalAdditionalLightData.AdditionalLightsShadowResolutionTierMedium;
                bool local = lightBudget && (!camera || (camera.transform.position - source.transform.position).sqrMagnitude < 130 * 130);
                if (source.enabled != local)
                    source.enabled = local;
                if (local)
                {
                    // Intensity blends from 0.12 at darkness 0 to 1.1 times intensity at darkness
                    // 1. With intensity 35 at full dark, that is 38.5 before flicker.
                    source.intensity = Mathf.Lerp(0.12f, intensity * 1.1f, darkness) * flicker;
                    LightShadows value = shadows ? LightShadows.Soft : LightShadows.None;
                    if (source.shadows != value)
                        source.shadows = value;
                }
            }
            if (glow)
            {
                if (cachedGlow != glow)
                {
                    cachedGlow = glow;
                    // The name is checked again only when a different renderer is assigned.
                    billboard = glow.name == "Мягкое свечение";
                }
                if (camera && source && billboard)
                {
                    // Мягкое свечение разворачивается к камере и ставится перед источником.
                    Vector3 toward = camera.transform.forward;
                    Vector3 billboardPosition = source.transform.position - toward * 1.15f;
                    Quaternion rotation = camera.transform.rotation;
                    if (glow.transform.position != billboardPosition || glow.transform.rotation != rotation)
                        glow.transform.SetPositionAndRotation(billboardPosition, rotation);
                }
                properties ??= new MaterialPropertyBlock();
                // The tint ranges from 0.035 to 1.1 times the warm base colour. A property block
                // sets it without creating a material instance per lantern.
                properties.SetColor("_Tint", new Color(1, 0.55f, 0.22f) * Mathf.Lerp(0.035f, 1.1f, darkness) * flicker);
                glow.SetPropertyBlock(properties);
            }
        }
    }
}
