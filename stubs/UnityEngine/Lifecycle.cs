// Stand-in for the engine API: the engine's internal component lifecycle (Awake, OnEnable, OnDisable, OnDestroy),
// destruction and cloning, used by Object, GameObject and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {

/// <summary>
/// Keeps the list of live behaviours and drives Awake, OnEnable, OnDisable and OnDestroy by
/// reflection. BeginDefer and EndDefer hold activation back while a hierarchy is built, so deferred
/// behaviours wake afterwards, sorted by execution order. Instantiate clones a GameObject tree
/// under that deferral, then copies fields through a map from originals to clones, so references
/// inside the tree point at the copies. Destroying a GameObject runs OnDisable and stops coroutines
/// across the whole tree before any OnDestroy, then marks every component and object in the tree
/// destroyed.
/// </summary>
internal static class Lifecycle {
    internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
    internal static int s_deferDepth;
    static readonly List<MonoBehaviour> s_deferred = new List<MonoBehaviour>();
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

    internal static MethodInfo Find(Type type, string name) {
        if (s_methods.TryGetValue((type, name), out var m)) return m;
        for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType) {
            m = t.GetMethod(name, All, null, Type.EmptyTypes, null);
            if (m != null) break;
        }
        return s_methods[(type, name)] = m;
    }
    static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();
    /// <summary>
    /// Order comes only from [DefaultExecutionOrder]; the project's script execution order
    /// settings, which the engine also applies, have no counterpart here.
    /// </summary>
    internal static int Order(Type t) { if (!s_order.TryGetValue(t, out var o)) s_order[t] = o = ((DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true))?.order ?? 0; return o; }
    // Live behaviours in [DefaultExecutionOrder] order, then creation order.
    internal static MonoBehaviour[] Ordered() => s_behaviours.OrderBy(mb => Order(mb.GetType())).ToArray();
    internal static void Call(Object target, MethodInfo m) {
        if (m == null) return;
        try { m.Invoke(target, null); } catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex, target); }
    }
    internal static void CallMessage(Object target, string name) => Call(target, Find(target.GetType(), name));

    internal static Component AddComponent(GameObject go, Type type) {
        if (Object.IsNull(go)) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
        if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract) { Debug.LogError($"AddComponent asking for invalid type {type}"); return null; }
        if (type == typeof(Transform)) return go.transform;
        if (type.IsDefined(typeof(DisallowMultipleComponent), true) && go.GetComponent(type) != null) { Debug.LogError($"Can't add component '{type.Name}' to {go.name} because such a component is already added to the game object!"); return null; }
        foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 }) if (req != null && go.GetComponent(req) == null) AddComponent(go, req);
        var c = (Component)Activator.CreateInstance(type, true);
        c.m_gameObject = go;
        go.m_components.Add(c);
        if (c is MonoBehaviour mb) { s_behaviours.Add(mb); Activate(mb); }
        return c;
    }

    // Awake (once) then OnEnable, when the object is active in the hierarchy; deferred while a scene is being built.
    internal static void Activate(MonoBehaviour mb) {
        if (mb.m_destroyed || !mb.m_gameObject.activeInHierarchy) return;
        if (s_deferDepth > 0) { if (!mb.m_deferred) { mb.m_deferred = true; s_deferred.Add(mb); } return; }
        if (!mb.m_awoken) { mb.m_awoken = true; CallMessage(mb, "Awake"); }
        if (mb.m_enabled && !mb.m_onEnabled && !mb.m_destroyed && mb.m_gameObject.activeInHierarchy) Enable(mb);
    }
    internal static void Enable(MonoBehaviour mb) {
        if (!mb.m_awoken) { Activate(mb); return; }
        if (mb.m_onEnabled) return;
        mb.m_onEnabled = true; CallMessage(mb, "OnEnable");
    }
    internal static void Disable(MonoBehaviour mb) {
        if (!mb.m_onEnabled) return;
        mb.m_onEnabled = false; CallMessage(mb, "OnDisable");
    }
    internal static void BeginDefer() => s_deferDepth++;
    internal static void EndDefer() {
        if (--s_deferDepth > 0) return;
        var list = s_deferred.OrderBy(mb => Order(mb.GetType())).ToArray(); s_deferred.Clear();
        foreach (var mb in list) { mb.m_deferred = false; Activate(mb); }
    }

    internal static void ActivationChanged(GameObject root, bool activated) {
        var gos = new List<GameObject>(); Collect(root, gos);
        foreach (var g in gos) {
            foreach (var c in g.m_components.ToArray()) {
                if (!(c is MonoBehaviour mb) || mb.m_destroyed) continue;
                if (activated) { if (g.activeInHierarchy) Activate(mb); }
                else { Disable(mb); EngineLoop.StopAllCoroutines(mb); }
            }
        }
    }
    // Objects below root whose activeInHierarchy follows root (their own activeSelf is on).
    static void Collect(GameObject g, List<GameObject> into) {
        into.Add(g);
        foreach (var ch in g.transform.m_children.ToArray()) if (ch.m_gameObject.m_activeSelf) Collect(ch.m_gameObject, into);
    }

    internal static void DestroyNow(Object obj) {
        if (Object.IsNull(obj)) return;
        switch (obj) {
            case GameObject go: {
                var all = new List<GameObject>(); AllBelow(go, all);
                foreach (var g in all) foreach (var c in g.m_components.OfType<MonoBehaviour>().ToArray()) { Disable(c); EngineLoop.StopAllCoroutines(c); }
                foreach (var g in all) foreach (var c in g.m_components.OfType<MonoBehaviour>().ToArray()) if (c.m_awoken && !c.m_destroyed) CallMessage(c, "OnDestroy");
                go.transform.DetachFromParent();
                foreach (var g in all) {
                    foreach (var c in g.m_components) { c.m_destroyed = true; if (c is MonoBehaviour mb) s_behaviours.Remove(mb); else c.OnDestroyed(); }
                    g.m_destroyed = true; GameObject.s_all.Remove(g);
                }
                break;
            }
            case Component c: {
                if (c is MonoBehaviour mb) {
                    Disable(mb); EngineLoop.StopAllCoroutines(mb);
                    if (mb.m_awoken) CallMessage(mb, "OnDestroy");
                    s_behaviours.Remove(mb);
                } else c.OnDestroyed();
                c.m_destroyed = true; c.m_gameObject?.m_components.Remove(c);
                break;
            }
            default: obj.OnDestroyed(); obj.m_destroyed = true; break;
        }
    }
    static void AllBelow(GameObject g, List<GameObject> into) { into.Add(g); foreach (var ch in g.transform.m_children.ToArray()) AllBelow(ch.m_gameObject, into); }

    // ---- Instantiate: clone a hierarchy with its components; serialized fields copied, references inside the hierarchy remapped.
    internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot) {
        if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
        if (srcGo == null) {
            var copy = original.CloneAsset(); copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject) CopySerialized(original, copy, new Dictionary<Object, Object>(), false);
            return copy;
        }
        var map = new Dictionary<Object, Object>();
        BeginDefer();
        try {
            var clone = CloneTree(srcGo, map);
            foreach (var kv in map.ToArray()) if (kv.Key is Component sc && !(sc is Transform)) CopySerialized(sc, kv.Value, map, sc.GetType().Assembly == typeof(Object).Assembly);
            clone.name = srcGo.name + "(Clone)";
            var t = clone.transform;
            if (parent != null) t.SetParent(parent, worldStays && !pos.HasValue);
            if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
        } finally { EndDefer(); }
        return map[original];
    }
    static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map) {
        var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
        go.m_activeSelf = src.m_activeSelf;
        map[src] = go; map[src.transform] = go.transform;
        var st = src.transform; var t = go.transform;
        t.m_localPosition = st.m_localPosition; t.m_localRotation = st.m_localRotation; t.m_localScale = st.m_localScale;
        foreach (var c in src.m_components) {
            if (c is Transform || c.m_destroyed) continue;
            var nc = (Component)Activator.CreateInstance(c.GetType(), true);
            nc.m_gameObject = go; go.m_components.Add(nc); map[c] = nc;
            if (nc is Behaviour b) b.m_enabled = ((Behaviour)c).m_enabled;
        }
        foreach (var nc in go.m_components.OfType<MonoBehaviour>()) { s_behaviours.Add(nc); Activate(nc); }
        foreach (var ch in st.m_children) { var cg = CloneTree(ch.m_gameObject, map); cg.transform.AttachTo(t); }
        return go;
    }
    static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
    static FieldInfo[] Fields(Type type, bool engineType) {
        if (s_fields.TryGetValue(type, out var f)) return f;
        var list = new List<FieldInfo>();
        for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            list.AddRange(t.GetFields(All).Where(x => !x.IsLiteral && (engineType || !x.IsInitOnly && !x.IsNotSerialized && (x.IsPublic || x.IsDefined(typeof(SerializeField), true)))));
        return s_fields[type] = list.ToArray();
    }
    internal static void CopySerialized(object src, object dst, Dictionary<Object, Object> map, bool engineType) {
        foreach (var f in Fields(src.GetType(), engineType))
            if (TryCopy(f.GetValue(src), f.FieldType, map, engineType, 0, out var v)) f.SetValue(dst, v);
    }
    static bool TryCopy(object v, Type type, Dictionary<Object, Object> map, bool engineType, int depth, out object result) {
        result = v;
        // A null field stays null in the clone. The engine's serializer instead fills a null field
        // of a [Serializable] class type with a new instance.
        if (v == null) return engineType || !IsUnserializable(type);
        if (v is Object o) { if (map.TryGetValue(o, out var m)) result = m; return true; }
        var vt = v.GetType();
        if (vt.IsPrimitive || vt.IsEnum || v is string || vt.IsValueType) return true;
        if (depth > 10) return false;
        if (v is Array arr && arr.Rank == 1) {
            var et = vt.GetElementType(); var na = Array.CreateInstance(et, arr.Length);
            for (int i = 0; i < arr.Length; i++) { if (!TryCopy(arr.GetValue(i), et, map, engineType, depth + 1, out var e)) return engineType && Keep(v, out result); na.SetValue(e, i); }
            result = na; return true;
        }
        if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>)) {
            var et = vt.GetGenericArguments()[0]; var nl = (IList)Activator.CreateInstance(vt);
            foreach (var x in (IList)v) { if (!TryCopy(x, et, map, engineType, depth + 1, out var e)) return engineType && Keep(v, out result); nl.Add(e); }
            result = nl; return true;
        }
        if (!engineType && vt.IsClass && vt.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(vt) && !IsUnserializable(vt)) {
            var n = vt.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null ? Activator.CreateInstance(vt, true) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(vt);
            foreach (var f in Fields(vt, false)) if (TryCopy(f.GetValue(v), f.FieldType, map, false, depth + 1, out var fv)) f.SetValue(n, fv);
            result = n; return true;
        }
        return engineType;
    }
    static bool Keep(object v, out object r) { r = v; return true; }
    static bool IsUnserializable(Type t) => t.IsInterface || typeof(Delegate).IsAssignableFrom(t) || t.IsGenericType && t.GetGenericTypeDefinition() != typeof(List<>) && !t.IsValueType;
}

public class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) { } }
}
