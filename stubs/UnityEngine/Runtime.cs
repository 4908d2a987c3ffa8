// Stand-in for the engine API: Time (real clock), Debug (to standard error), Application (paths beside Obvera.exe,
// version from the build), PlayerPrefs (kept in a file), Screen, SystemInfo, Cursor and the player-wide settings.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace UnityEngine {

public static class Time {
    static readonly Stopwatch s_clock = Stopwatch.StartNew();
    static double s_lastFrame = -1;
    /// <summary>
    /// timeScale is fixed at 1 and read-only here, while Unity lets it be set, so deltaTime and
    /// time never slow down or pause.
    /// </summary>
    public static float timeScale => 1f;
    public static float time { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    /// <summary>
    /// Both values are private constants here, while Unity exposes them as settable properties, so
    /// neither the fixed step nor the per-frame cap can change.
    /// </summary>
    const float fixedDeltaTime = 0.02f, maximumDeltaTime = 0.3333333f;
    public static int frameCount { get; private set; }
    public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
    public static double realtimeSinceStartupAsDouble => s_clock.Elapsed.TotalSeconds;
    public static double timeAsDouble => time;
    internal static void BeginFrame() {
        var now = s_clock.Elapsed.TotalSeconds;
        var dt = s_lastFrame < 0 ? fixedDeltaTime : (float)(now - s_lastFrame);
        s_lastFrame = now;
        unscaledDeltaTime = dt;
        unscaledTime += dt;
        deltaTime = Math.Min(dt, maximumDeltaTime);
        time += deltaTime;
        frameCount++;
    }
}

public enum LogType { Error, Warning, Exception }

public static class Debug {
    static void Write(LogType type, string text) {
        try { Console.Error.WriteLine(type + ": " + text); } catch (IOException) { }
    }
    static string S(object m) => m == null ? "Null" : m is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : m.ToString();
    public static void LogWarning(object message) => Write(LogType.Warning, S(message));
    public static void LogError(object message) => Write(LogType.Error, S(message));
    public static void LogException(Exception exception) => Write(LogType.Exception, exception.ToString());
    /// <summary>
    /// The context object is ignored here, while Unity uses it to tie the message to that object.
    /// </summary>
    public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception.ToString());
}


public static class Application {
    static string s_root;
    /// <summary>The player's folder: where Obvera.exe is (the entry assembly), else the app domain's base folder.</summary>
    internal static string Root {
        get {
            if (s_root != null) return s_root;
            var entry = Assembly.GetEntryAssembly();
            var dir = entry != null && !string.IsNullOrEmpty(entry.Location) ? Path.GetDirectoryName(entry.Location) : AppDomain.CurrentDomain.BaseDirectory;
            return s_root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
        }
    }
    static string ExeName { get { var e = Assembly.GetEntryAssembly(); return e != null && !string.IsNullOrEmpty(e.Location) ? Path.GetFileNameWithoutExtension(e.Location) : "Obvera"; } }
    public static string dataPath => Path.Combine(Root, ExeName + "_Data").Replace('\\', '/');
    public static string streamingAssetsPath => dataPath + "/StreamingAssets";
    /// <summary>
    /// Unity keeps persistent data in a per-user folder outside the player. This stub uses a
    /// Persistent folder inside dataPath and creates it on every read.
    /// </summary>
    public static string persistentDataPath { get { var p = dataPath + "/Persistent"; Directory.CreateDirectory(p); return p; } }
    public static string version {
        get {
            var a = Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();
            var info = a.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrEmpty(info)) { var plus = info.IndexOf('+'); return plus >= 0 ? info.Substring(0, plus) : info; }
            var v = a.GetName().Version; return v == null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }
    public static bool isPlaying => true;
    /// <summary>
    /// isFocused is always true here, while Unity reports whether the player window has focus.
    /// </summary>
    public static bool isFocused => true;
    public static bool runInBackground { get; set; }
    public static event Action quitting;
    internal static void RaiseQuitting() => quitting?.Invoke();
    public static void Quit() => EngineLoop.QuitRequested = true;
}

public static class PlayerPrefs {
    static Dictionary<string, object> s_values;
    static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
    static Dictionary<string, object> Values {
        get {
            if (s_values != null) return s_values;
            s_values = new Dictionary<string, object>();
            try {
                if (File.Exists(FilePath))
                    foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, object>())
                        s_values[kv.Key] = kv.Value is long l ? (object)(int)l : kv.Value;
            } catch (Exception e) { Debug.LogWarning("PlayerPrefs: " + e.Message); }
            return s_values;
        }
    }
    static bool s_dirty;
    /// <summary>
    /// Each set rewrites the whole file at once, while Unity holds changes in memory until Save is
    /// called or the player quits normally.
    /// </summary>
    static void Set(string key, object v) { Values[key] = v; s_dirty = true; Save(); }
    public static void SetInt(string key, int value) => Set(key, value);
    public static void SetString(string key, string value) => Set(key, value ?? "");
    public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
    public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
    public static void Save() {
        if (!s_dirty || s_values == null) return;
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonConvert.SerializeObject(s_values, Formatting.Indented));
        if (File.Exists(FilePath)) File.Delete(FilePath);
        File.Move(tmp, FilePath);
        s_dirty = false;
    }
}

public struct Resolution {
    public int width { get; set; }
    public int height { get; set; }
    public int refreshRate { get; set; }
    public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
}
public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

public static class Screen {
    public static int width { get; internal set; } = 1920;
    public static int height { get; internal set; } = 1080;
    public static bool fullScreen { get; private set; }
    /// <summary>The desktop's mode, as in a windowed player: a headless player reports one 1920x1080 monitor, offering three modes.</summary>
    public static Resolution currentResolution => new Resolution { width = 1920, height = 1080, refreshRate = 60 };
    public static Resolution[] resolutions => new[] { new Resolution { width = 1280, height = 720, refreshRate = 60 }, new Resolution { width = 1600, height = 900, refreshRate = 60 }, currentResolution };
    public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreen = mode != FullScreenMode.Windowed; }
    /// <summary>Sets the screen size the headless player reports (the player program sets it at start).</summary>
    public static void SetSize(int w, int h) { width = w; height = h; }
}

public enum CursorLockMode { None, Locked, Confined }
public enum CursorMode { Auto, ForceSoftware }
public static class Cursor {
    public static CursorLockMode lockState { get; set; }
    /// <summary>
    /// The body is empty, so the cursor image never changes here, unlike in Unity.
    /// </summary>
    public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
}

public static class SystemInfo {
    public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType => UnityEngine.Rendering.GraphicsDeviceType.Null;
}

public static class QualitySettings {
    public static ColorSpace activeColorSpace => ColorSpace.Linear;
    public static UnityEngine.Rendering.RenderPipelineAsset renderPipeline { get; set; }
}
public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
public static class RenderSettings {
    public static bool fog { get; set; }
    public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
    public static Color fogColor { get; set; } = Color.gray;
    public static float fogDensity { get; set; } = 0.01f;
    public static Color ambientLight { get; set; } = Color.gray;
    public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
    public static Color ambientEquatorColor { get; set; } = Color.gray;
    public static Color ambientGroundColor { get; set; } = Color.gray;
    public static UnityEngine.Rendering.AmbientMode ambientMode { get; set; }
    public static Light sun { get; set; }
    public static UnityEngine.Rendering.SphericalHarmonicsL2 ambientProbe { get; set; }
    public static float reflectionIntensity { get; set; } = 1f;
}
}
