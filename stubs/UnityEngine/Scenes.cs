// Stand-in for the engine API: UnityEngine.SceneManagement. Scenes are built in code by the player program
// (EngineLoop.BuildScene); SceneManager keeps the loaded scenes and raises sceneLoaded.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement {

public enum LoadSceneMode { Single, Additive }

public struct Scene : IEquatable<Scene> {
    readonly int m_Handle;
    internal Scene(int handle) { m_Handle = handle; }
    public int handle => m_Handle;
    public string name => SceneManager.Info(m_Handle)?.name ?? "";
    public string path => SceneManager.Info(m_Handle)?.path ?? "";
    public int buildIndex => SceneManager.Info(m_Handle)?.buildIndex ?? -1;
    public bool isLoaded => SceneManager.Info(m_Handle)?.loaded ?? false;
    public bool IsValid() => SceneManager.Info(m_Handle) != null;
    public GameObject[] GetRootGameObjects() { var h = m_Handle; return GameObject.s_all.Where(g => !Object.IsNull(g) && g.m_scene == h && g.transform.m_parent == null).ToArray(); }
    public void GetRootGameObjects(List<GameObject> roots) { roots.Clear(); roots.AddRange(GetRootGameObjects()); }
    public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
    public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
    public bool Equals(Scene o) => m_Handle == o.m_Handle;
    public override bool Equals(object o) => o is Scene s && Equals(s);
    public override int GetHashCode() => m_Handle;
}

public static class SceneManager {
    internal sealed class SceneInfo { public string name, path; public int buildIndex; public bool loaded; }
    static readonly Dictionary<int, SceneInfo> s_scenes = new Dictionary<int, SceneInfo>();
    static int s_next = 2, s_active;
    internal const int DontDestroyScene = 1;
    static SceneManager() { s_scenes[DontDestroyScene] = new SceneInfo { name = "DontDestroyOnLoad", buildIndex = -1, loaded = true }; }
    internal static SceneInfo Info(int handle) => handle != 0 && s_scenes.TryGetValue(handle, out var i) ? i : null;
    internal static int ActiveHandle => s_active;

    public static event Action<Scene, LoadSceneMode> sceneLoaded;
    public static event Action<Scene> sceneUnloaded;
    public static event Action<Scene, Scene> activeSceneChanged;
    public static Scene GetActiveScene() => new Scene(s_active);
    public static void MoveGameObjectToScene(GameObject go, Scene scene) {
        if (Object.IsNull(go) || !scene.IsValid()) throw new ArgumentException("Scene or GameObject is invalid.");
        if (go.transform.m_parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
        foreach (var g in go.Subtree(true)) g.m_scene = scene.handle;
    }

    // A scene is built in code: everything of the previous single scene is destroyed, the new scene becomes active.
    internal static Scene BeginLoad(string name) {
        foreach (var kv in s_scenes.Where(kv => kv.Key != DontDestroyScene && kv.Value.loaded).ToArray()) {
            var old = new Scene(kv.Key);
            foreach (var root in old.GetRootGameObjects()) Lifecycle.DestroyNow(root);
            kv.Value.loaded = false; s_scenes.Remove(kv.Key);
            sceneUnloaded?.Invoke(old);
        }
        var prev = GetActiveScene();
        var scene = new Scene(s_next++);
        s_scenes[scene.handle] = new SceneInfo { name = name, path = "Assets/Scenes/" + name + ".unity", buildIndex = 0, loaded = true };
        s_active = scene.handle;
        activeSceneChanged?.Invoke(prev, scene);
        return scene;
    }
    internal static void EndLoad(Scene scene) {
        Time.LevelLoaded();
        sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
    }
}
}
