// Stand-in for the engine API: Object, GameObject, Component, Behaviour, MonoBehaviour and ScriptableObject,
// with the engine's null rules, component lifecycle, deferred destruction and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine {

/// <summary>
/// Models the engine object model in memory: scene GameObjects register in a static list that find
/// and physics queries walk, components are kept in order on their GameObject, and destruction,
/// activation and component adds go through Lifecycle and EngineLoop. A destroyed object compares
/// equal to null while its reference still exists.
/// </summary>
public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
public enum FindObjectsSortMode { None, InstanceID }
public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

public class Object {
    static int s_nextId;
    int m_id = -(++s_nextId) * 2;
    string m_name;
    internal bool m_destroyed, m_pendingDestroy;
    public HideFlags hideFlags { get; set; }
    public virtual string name { get => m_name ?? ""; set => m_name = value; }
    public override int GetHashCode() => m_id;
    public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
    public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";
    internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
    public static bool operator ==(Object a, Object b) { bool an = IsNull(a), bn = IsNull(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !IsNull(o);

    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t) {
        if (IsNull(obj)) return;
        if (obj is Transform) { Debug.LogError("Can't destroy Transform component of '" + obj.name + "'."); return; }
        if (t > 0f) EngineLoop.ScheduleDestroy(obj, Time.time + t);
        else if (!obj.m_pendingDestroy) { obj.m_pendingDestroy = true; EngineLoop.ScheduleDestroy(obj, -1f); }
    }
    public static void DestroyImmediate(Object obj) {
        if (IsNull(obj)) return;
        if (obj is Transform) { Debug.LogError("Can't destroy Transform component of '" + obj.name + "'."); return; }
        Lifecycle.DestroyNow(obj);
    }
    internal virtual void OnDestroyed() { }
    internal virtual Object CloneAsset() { var c = (Object)MemberwiseClone(); c.SetNewId(); return c; }
    void SetNewId() { m_id = -(++s_nextId) * 2; m_pendingDestroy = false; }

    public static T Instantiate<T>(T original) where T : Object => (T)Lifecycle.Instantiate(original, null, false, null, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Lifecycle.Instantiate(original, parent, false, null, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Lifecycle.Instantiate(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Lifecycle.Instantiate(original, null, true, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Lifecycle.Instantiate(original, parent, true, position, rotation);

    /// <summary>
    /// Yields only components of active, scene-registered GameObjects, so
    /// FindObjectsByType&lt;GameObject&gt;() and FindAnyObjectByType&lt;GameObject&gt;() return
    /// nothing here, unlike Unity, which finds active GameObjects.
    /// </summary>
    static IEnumerable<Object> Live(Type type) {
        foreach (var go in GameObject.s_all.ToArray()) {
            if (IsNull(go) || !go.activeInHierarchy) continue;
            foreach (var c in go.m_components.ToArray()) if (!IsNull(c) && type.IsInstanceOfType(c)) yield return c;
        }
    }
    public static T[] FindObjectsByType<T>() where T : Object => Live(typeof(T)).Cast<T>().ToArray();
    /// <summary>
    /// sortMode is ignored here; results come in registration order even for InstanceID, which
    /// Unity sorts by instance ID.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>();
    public static T FindAnyObjectByType<T>() where T : Object => (T)Live(typeof(T)).FirstOrDefault();
}

public sealed class GameObject : Object {
    internal static readonly List<GameObject> s_all = new List<GameObject>();
    internal readonly List<Component> m_components = new List<Component>();
    internal bool m_activeSelf = true, m_asset;
    internal int m_scene = SceneManager.ActiveHandle;
    Transform m_transform;
    string m_tag = "Untagged";
    public GameObject(string name) { this.name = name; m_transform = new Transform(); m_transform.m_gameObject = this; m_components.Add(m_transform); s_all.Add(this); }
    // A prefab asset: in no scene, never active in a hierarchy, found by no Find.
    internal static GameObject Asset(string name) { var go = new GameObject(name) { m_asset = true, m_scene = 0 }; s_all.Remove(go); return go; }
    public Transform transform => m_transform;
    public int layer { get; set; }
    /// <summary>
    /// Any non-empty string is accepted and null or empty becomes Untagged, whereas Unity throws
    /// for a tag not defined in the tag manager; CompareTag below likewise only compares strings.
    /// </summary>
    public string tag { get => m_tag; set => m_tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
    public bool CompareTag(string t) => m_tag == t;
    public Scene scene => new Scene(m_scene);
    public bool activeSelf => m_activeSelf;
    public bool activeInHierarchy { get { var root = this; for (var t = m_transform; t != null; t = t.m_parent) { root = t.m_gameObject; if (!root.m_activeSelf) return false; } return !m_destroyed && !root.m_asset; } }
    public void SetActive(bool value) {
        if (m_activeSelf == value || m_destroyed) return;
        var before = activeInHierarchy; m_activeSelf = value;
        if (before != activeInHierarchy) Lifecycle.ActivationChanged(this, !before);
    }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type) => Lifecycle.AddComponent(this, type);
    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public Component GetComponent(Type type) { foreach (var c in m_components) if (type.IsInstanceOfType(c) && !IsNull(c)) return c; return null; }
    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
    public T[] GetComponents<T>() => m_components.Where(c => c is T && !IsNull(c)).Cast<T>().ToArray();
    internal IEnumerable<GameObject> Subtree(bool includeInactive) {
        if (!includeInactive && !activeInHierarchy) yield break;
        yield return this;
        foreach (var ch in m_transform.m_children.ToArray()) foreach (var g in ch.m_gameObject.Subtree(includeInactive)) yield return g;
    }
    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
    public Component GetComponentInChildren(Type type, bool includeInactive = false) { foreach (var g in Subtree(includeInactive)) { var c = g.GetComponent(type); if (c != null) return c; } return null; }
    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => Subtree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
    public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
    public Component GetComponentInParent(Type type, bool includeInactive = false) {
        for (var t = m_transform; t != null; t = t.m_parent) { if (!includeInactive && !t.m_gameObject.activeInHierarchy) continue; var c = t.m_gameObject.GetComponent(type); if (c != null) return c; }
        return null;
    }
    public static GameObject CreatePrimitive(PrimitiveType type) {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
        go.AddComponent<MeshRenderer>();
        switch (type) {
            case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
            case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
            case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
            case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
            default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
        }
        return go;
    }
}

public class Component : Object {
    internal GameObject m_gameObject;
    public GameObject gameObject => m_gameObject;
    public Transform transform => m_gameObject?.transform;
    public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
    public bool CompareTag(string t) => m_gameObject.CompareTag(t);
    public T GetComponent<T>() => m_gameObject.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
    public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component {
    internal bool m_enabled = true;
    public bool enabled {
        get => m_enabled;
        set {
            if (m_enabled == value) return;
            m_enabled = value;
            if (this is MonoBehaviour mb && m_gameObject != null && m_gameObject.activeInHierarchy && !m_destroyed) { if (value) Lifecycle.Enable(mb); else Lifecycle.Disable(mb); }
        }
    }
    public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour {
    internal bool m_awoken, m_started, m_onEnabled, m_deferred;
    public Coroutine StartCoroutine(IEnumerator routine) {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (m_gameObject == null || !m_gameObject.activeInHierarchy) { Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!"); return null; }
        return EngineLoop.StartCoroutine(this, routine);
    }
    public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time);
    public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);
}

public class ScriptableObject : Object {
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type) {
        var so = (ScriptableObject)Activator.CreateInstance(type, true);
        so.name = "";
        Lifecycle.CallMessage(so, "Awake"); Lifecycle.CallMessage(so, "OnEnable");
        return so;
    }
    internal override void OnDestroyed() { Lifecycle.CallMessage(this, "OnDisable"); Lifecycle.CallMessage(this, "OnDestroy"); }
}
}
