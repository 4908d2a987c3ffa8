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
    public string path => SceneManager.PathOf(m_Handle) ?? "";
    /// <summary>
    /// isLoaded runs the same test as IsValid here. In Unity a scene can be valid while it is still
    /// loading, and so not yet loaded.
    /// </summary>
    public bool isLoaded => IsValid();
    public bool IsValid() => SceneManager.PathOf(m_Handle) != null;
    public GameObject[] GetRootGameObjects() { var h = m_Handle; return GameObject.s_all.Where(g => !Object.IsNull(g) && g.m_scene == h && g.transform.m_parent == null).ToArray(); }
    public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
    public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
    public bool Equals(Scene o) => m_Handle == o.m_Handle;
    public override bool Equals(object o) => o is Scene s && Equals(s);
    public override int GetHashCode() => m_Handle;
}

public static class SceneManager {
    static readonly Dictionary<int, string> s_paths = new Dictionary<int, string>();
    static int s_next = 1, s_active;
    internal static string PathOf(int handle) => s_paths.TryGetValue(handle, out var p) ? p : null;
    internal static int ActiveHandle => s_active;

    public static event Action<Scene, LoadSceneMode> sceneLoaded;
    public static Scene GetActiveScene() => new Scene(s_active);
    public static void MoveGameObjectToScene(GameObject go, Scene scene) {
        if (Object.IsNull(go) || !scene.IsValid()) throw new ArgumentException("Scene or GameObject is invalid.");
        if (go.transform.m_parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
        foreach (var g in go.Subtree(true)) g.m_scene = scene.handle;
    }

    // A scene is built in code: everything of the previous single scene is destroyed, the new scene becomes active.
    internal static Scene BeginLoad(string name) {
        foreach (var h in s_paths.Keys.ToArray()) foreach (var root in new Scene(h).GetRootGameObjects()) Lifecycle.DestroyNow(root);
        s_paths.Clear();
        var scene = new Scene(s_next++);
        s_paths[scene.handle] = "Assets/Scenes/" + name + ".unity";
        s_active = scene.handle;
        return scene;
    }
    internal static void EndLoad(Scene scene) {
        // sceneLoaded always reports Single mode here, because BeginLoad drops every earlier
        // scene.
        sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
    }
}
}
