/*
 * Switches house window glow objects and window lights between day and night. Every enabled house
 * joins a shared static list. UpdateAll runs with the current darkness and skips work when nothing
 * relevant changed. When the budget is refreshed, it re-sorts houses by distance to a point 30
 * units ahead of the camera. Real lights then go to the nearest night-lit houses within 100 units,
 * four per ClientGraphics.Lighting step. Apply sets a single house: its glow object depends only
 * on night, while its lights also need a budget slot.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Obvera
{
    /// <summary>
    /// Тёплое свечение окон постройки по ночам; настоящие источники света
    /// включаются только у ближайших домов в пределах клиентского бюджета.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [AddComponentMenu("Obvera/Свет окон дома")]
    public sealed class HouseWindowLight : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances. After a budget refresh the list runs nearest-to-focus first,
        /// and that order decides which houses get real lights.
        /// </summary>
        static readonly List<HouseWindowLight> houses = new List<HouseWindowLight>();
        /// <summary>
        /// Enable, disable and validation set this flag so that the next UpdateAll passes its early
        /// exits and re-sorts.
        /// </summary>
        static bool dirty = true;
        /// <summary>
        /// The value -1 means UpdateAll has not run yet, so the first call never takes the daytime
        /// shortcut.
        /// </summary>
        static float lastDarkness = -1;
        static Vector3 lastCameraPosition;
        static int lastLighting;
        float distanceFromFocus;
        [HideInInspector] public GameObject windowGlow;
        [HideInInspector] public Light[] windowLights;
        [InspectorName("Свет по ночам")] public bool lightAtNight;

        void OnEnable()
        {
            if (!houses.Contains(this))
                houses.Add(this);
            dirty = true;
            Apply(Shader.GetGlobalFloat("_WorldNight"), true);
        }

        void OnDisable()
        {
            houses.Remove(this);
            dirty = true;
            Apply(0, false);
        }

        void OnValidate()
        {
            dirty = true;
            Apply(Shader.GetGlobalFloat("_WorldNight"), true);
        }

        /// <summary>Применяет ночное состояние свечения и источников одного дома.</summary>
        public void Apply(float darkness, bool lightBudget)
        {
            // Darkness of 0.015 is the threshold used throughout. At or below it, glow and lights
            // are off.
            bool nightLight = isActiveAndEnabled && lightAtNight && darkness > 0.015f;
            if (windowGlow && windowGlow.activeSelf != nightLight)
                windowGlow.SetActive(nightLight);
            if (windowLights == null)
                return;
            foreach (Light source in windowLights)
            {
                if (source)
                {
                    bool active = nightLight && lightBudget;
                    if (source.enabled != active)
                        source.enabled = active;
                    // Intensity is 22 times darkness, so a darkness of 0.5 gives 11. It is written
                    // only when it differs.
                    if (active && source.intensity != 22 * darkness)
                        source.intensity = 22 * darkness;
                }
            }
        }

        /// <summary>Обновляет ночной свет всех домов с лимитом на одном кадре.</summary>
        public static void UpdateAll(float darkness, Camera camera, bool refreshBudget)
        {
            // Returns at once while day persists: the current and previous darkness are both at or
            // below the threshold and no house was added, removed or changed.
            if (!dirty && darkness <= 0.015f && lastDarkness <= 0.015f && lastDarkness >= 0)
                return;
            Vector3 cameraPosition = camera ? camera.transform.position : Vector3.zero;
            // Leaving day forces a re-sort, because the distance order is only kept up to date at
            // night.
            refreshBudget |= dirty || lastDarkness <= 0.015f;
            if (!refreshBudget && lastDarkness == darkness && lastCameraPosition == cameraPosition && lastLighting == ClientGraphics.Lighting)
                return;
            dirty = false;
            lastDarkness = darkness;
            lastCameraPosition = cameraPosition;
            lastLighting = ClientGraphics.Lighting;
            if (refreshBudget && darkness > 0.015f)
            {
                houses.RemoveAll(h => !h);
                Vector3 focus = camera ? cameraPosition + camera.transform.forward * 30 : Vector3.zero;
                foreach (HouseWindowLight house in houses)
                    house.distanceFromFocus = house.lightAtNight ? (house.transform.position - focus).sqrMagnitude : float.MaxValue;
                houses.Sort((a, b) => a.distanceFromFocus.CompareTo(b.distanceFromFocus));
            }
            // With Lighting at 2, at most 8 houses get real lights. At 0 none do, though their
            // glow still shows.
            int remaining = ClientGraphics.Lighting * 4;
            foreach (HouseWindowLight house in houses)
            {
                if (!house)
                    continue;
                // Within 100 units means the squared distance is under 10000. Without a camera,
                // only the count limits lights.
                bool local = remaining > 0 && house.lightAtNight && (!camera || (cameraPosition - house.transform.position).sqrMagnitude < 10000);
                house.Apply(darkness, local);
                if (local)
                    remaining--;
            }
        }
    }
}
