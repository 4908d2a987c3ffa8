/*
 * Creates a shadowless point light 8.5 units above the object in Awake. Each frame it sets the
 * light's intensity to 137.5 times the global shader float _WorldNight, giving 0 when that value
 * is 0, and writes the object's position to _LocalHeroPosition with w = 1.
 */
using UnityEngine;

namespace Obvera
{
    public sealed class PersonalLight : MonoBehaviour
    {
        Light lightSource;

        void Awake()
        {
            var visual = new GameObject("Мягкий свет рядом с героем");
            visual.transform.SetParent(transform, false);
            visual.transform.localPosition = Vector3.up * 8.5f;
            lightSource = visual.AddComponent<Light>();
            lightSource.type = LightType.Point;
            lightSource.range = 22.5f;
            lightSource.color = new Color(.73f, .82f, 1);
            lightSource.shadows = LightShadows.None;
        }

        void LateUpdate()
        {
            lightSource.intensity = 137.5f * Shader.GetGlobalFloat("_WorldNight");
            Vector3 position = transform.position;
            Shader.SetGlobalVector("_LocalHeroPosition", new Vector4(position.x, position.y, position.z, 1));
        }

        /// <summary>
        /// Clears the whole vector, including w, when the component stops.
        /// </summary>
        void OnDisable() => Shader.SetGlobalVector("_LocalHeroPosition", Vector4.zero);
    }
}
