/*
 * Drives the sun angle, lighting, ambient light, fog and lanterns from a position within a cycle
 * of day then night. Seconds comes from server time set by Synchronize and advanced with real
 * time; otherwise it comes from the preview time, either alone in edit mode or advancing in play.
 * In FixedDaylight it stays at midday. Each frame ApplyTime derives daylight and sun arc, turns
 * the sun, and passes the lighting to the graphics profile or a built-in fallback. On a timer it
 * re-sorts the lanterns by distance to a point ahead of the camera. The nearest lanterns then
 * receive shadows and realtime lighting within budgets read from ClientGraphics.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Obvera;

[ExecuteAlways]
public class DayNightCycle : MonoBehaviour
{
    public Light sun;
    public Camera worldCamera;
    public WorldGraphicsProfile graphicsProfile;
    public bool previewOverride;
    // A round is always Day→Night, never an invisible part of a 20-minute loop.
    public float daySeconds = 1200;
    public float nightSeconds = 600;
    [Tooltip("Направление солнца и луны. Боковой свет оставляет тени видимыми при изометрической камере.")]
    public float sunAzimuth = 130;
    [Range(0, 1800)] public float previewSeconds = 450;
    // Lantern authoring targets; bounded and prioritized at runtime.
    public LanternLight[] lanterns;
    private float synchronizedTime, synchronizedAt;
    private bool synchronized;
    private float lastDaylight = -1, nextBudget;
    private Vector3 lastFocus;
    private WorldGraphicsProfile lastProfile;
    public float Seconds
    {
        get
        {
            // Midday of the day phase; for example, 600 of 1200.
            if (FixedDaylight) return daySeconds * .5f;
            if (!Application.isPlaying) return previewSeconds;
            // Server time plus the real seconds since it arrived, wrapped to the full cycle: 1700
            // of 1800 plus 200 s gives 100.
            return synchronized ? Mathf.Repeat(synchronizedTime + Time.realtimeSinceStartup - synchronizedAt, daySeconds + nightSeconds)
                    : Mathf.Repeat(previewSeconds + Time.realtimeSinceStartup, daySeconds + nightSeconds);
        }
    }
    // Victory and defeat are a peaceful noon, not an abrupt render failure or a hurried menu return.
    public bool FixedDaylight { get; set; }
    public string ClockLabel
    {
        get
        {
            if (FixedDaylight) return "Постоянный день";
            var seconds = Seconds;
            var day = seconds < daySeconds;
            // For example, at 1000 s of a 1200 s day, 200 s remain, and CeilToInt(200/60) shows 4
            // minutes until night.
            var remaining = day ? daySeconds - seconds : daySeconds + nightSeconds - seconds;
            return (day ? "День" : "Ночь") + "  ·  " + Mathf.CeilToInt(remaining / 60) + " мин до " + (day ? "ночи" : "рассвета");
        }
    }
    // The authoritative server cycle is synchronized, but close to WebGL presentation time.
    public void Synchronize(float seconds, float day, float night)
    {
        daySeconds = day; nightSeconds = night;
        // Records the local arrival time, so Seconds can advance from it.
        synchronizedTime = seconds; synchronizedAt = Time.realtimeSinceStartup; synchronized = true;
    }
    private void OnEnable()
    {
        if (!worldCamera) worldCamera = Camera.main;
        RefreshLanterns();
        Apply();
    }
    // The served world is not a living GameObject graph; its rare local fixtures can be rediscovered.
    public void RefreshLanterns() { lanterns = Object.FindObjectsByType<LanternLight>(); nextBudget = 0; }
    /// <summary>
    /// In edit mode every frame is forced; in play mode the ambient light updates only when it
    /// changes.
    /// </summary>
    private void Update() => ApplyTime(!Application.isPlaying);
    public void Apply() => ApplyTime(true);

    private void ApplyTime(bool force)
    {
        var s = Seconds;
        var t = daySeconds + nightSeconds;
        // Daylight rises smoothly over 70 s after dawn and falls over 70 s before dusk, and stays
        // 0 all night; 35 s into the day gives 0.5.
        var daylight = s < daySeconds ? Mathf.SmoothStep(0, 1, Mathf.Clamp01(Mathf.Min(s, daySeconds - s) / 70f)) : 0;
        // The arc goes from 0 at dawn to 1 at midday and back to 0 at dusk.
        var sunArc = s < daySeconds ? Mathf.Sin(s / daySeconds * Mathf.PI) : 0;
        var updateAmbient = force || lastDaylight != daylight || lastProfile != graphicsProfile;
        lastDaylight = daylight;
        lastProfile = graphicsProfile;

        if (sun)
        {
            // Elevation runs 18–60° by day and 18–36° at night, so the light never drops below
            // 18°.
            var height = s < daySeconds ? Mathf.Lerp(18, 60, sunArc) : Mathf.Lerp(18, 36, Mathf.Sin((s - daySeconds) / nightSeconds * Mathf.PI));
            // The azimuth swings ±12° around sunAzimuth over the whole cycle.
            sun.transform.rotation = Quaternion.Euler(height, sunAzimuth + 12f * Mathf.Sin(s / t * Mathf.PI * 2f), 0);
        }
        if (graphicsProfile) graphicsProfile.ApplyLighting(sun, daylight, sunArc, updateAmbient);
        else ApplyDefaultLighting(daylight, sunArc, updateAmbient);

        if (updateAmbient)
        {
            // The web world has no skybox: below-horizon pixels must be true black, not a lit dome.
            if (worldCamera) worldCamera.backgroundColor = Color.black;
            Shader.SetGlobalFloat("_WorldNight", 1f - daylight);
        }

        // Visibility alone is not a budget: a distant lantern or window can still dominate the
        // actual close-wall terminals a player sees. Re-select only when .75 s of
        // rendering has passed or the focus changed materially.
        var refreshOrder = force || nextBudget == 0;
        if (refreshOrder || Time.unscaledTime >= nextBudget)
        {
            nextBudget = Time.unscaledTime + .75f;
            var focus = worldCamera ? worldCamera.transform.position + worldCamera.transform.forward * 30f : transform.position;
            // A moved focus also re-sorts; otherwise the timer only renews.
            refreshOrder |= focus != lastFocus;
            lastFocus = focus;
            if (refreshOrder && lanterns != null) System.Array.Sort(lanterns, (a, b) =>
                {
                    // Destroyed entries sort after every live one.
                    if (!a || !b) return (!a).CompareTo(!b);
                    var ad = (a.transform.position - focus).sqrMagnitude; return ad.CompareTo((b.transform.position - focus).sqrMagnitude);
                });
        }
        // Window lights receive the night factor every frame and re-sort on the same flag.
        HouseWindowLight.UpdateAll(1 - daylight, worldCamera, refreshOrder);
        if (lanterns == null) return;
        // Lanterns get shadows only at shadow level 3: the profile's count, or 4 without a
        // profile.
        var shadowBudget = ClientGraphics.Shadows == 3 ? (graphicsProfile ? graphicsProfile.ShadowedLanterns : 4) : 0;
        // Fantastic lighting (2) lets every lantern be realtime, lightweight lighting (1) allows
        // 8, and daytime lighting (0) allows none.
        var realtimeBudget = ClientGraphics.Lighting == 2 ? lanterns.Length
                : ClientGraphics.Lighting == 1 ? 8
                : 0;
        // After sorting, indices below a budget are the lanterns nearest the focus.
        for (var i = 0; i < lanterns.Length; i++) if (lanterns[i]) lanterns[i].Apply(1 - daylight, i < shadowBudget, worldCamera, i < realtimeBudget);
    }

    private void ApplyDefaultLighting(float daylight, float sunArc, bool updateAmbient)
    {
        if (sun)
        {
            sun.intensity = Mathf.Lerp(.14f, .94f + .28f * sunArc, daylight);
            // Assigned only on change, since the shadow level can change at any time.
            if (sun.shadows != ClientGraphics.SunShadows)
                sun.shadows = ClientGraphics.SunShadows;
            // Color and shadow strength change only on ambient updates.
            if (updateAmbient)
            {
                sun.color = Color.Lerp(new Color(.38f, .52f, .82f), new Color(.88f, .91f, 1), daylight);
                sun.shadowStrength = .92f;
            }
        }
        if (!updateAmbient) return;
        var ambient = Color.Lerp(new Color(.17f, .21f, .29f), new Color(.46f, .49f, .53f), daylight);
        RenderSettings.ambientMode = AmbientMode.Flat;
        RenderSettings.ambientLight = ambient;
        // The ambient probe gets the same flat color in linear space, so probe-lit objects match.
        var harmonics = new SphericalHarmonicsL2(); harmonics.AddAmbientLight(ambient.linear); RenderSettings.ambientProbe = harmonics;
        RenderSettings.reflectionIntensity = Mathf.Lerp(.035f, .24f, daylight);
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.ExponentialSquared;
        RenderSettings.fogColor = Color.Lerp(new Color(.042f, .057f, .078f), new Color(.22f, .27f, .30f), daylight);
        RenderSettings.fogDensity = Mathf.Lerp(.018f, .006f, daylight);
    }
    /// <summary>
    /// Resets the global night factor to 0 while the cycle is disabled.
    /// </summary>
    private void OnDisable() => Shader.SetGlobalFloat("_WorldNight", 0f);
}
