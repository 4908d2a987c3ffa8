// Stand-in for the engine API: Transform, a real hierarchy with local and world position, rotation and scale.
using System;
using System.Collections.Generic;

namespace UnityEngine {

public enum Space { World, Self }

public class Transform : Component {
    internal Vector3 m_localPosition;
    internal Quaternion m_localRotation = Quaternion.identity;
    internal Vector3 m_localScale = Vector3.one;
    internal Transform m_parent;
    /// <summary>
    /// Children are kept in attach order, but this stub has no childCount, GetChild or
    /// sibling-index methods, which Unity's Transform has.
    /// </summary>
    internal readonly List<Transform> m_children = new List<Transform>();
    internal Transform() { }
    public bool hasChanged { get; set; } = true;

    public Transform parent { get => m_parent; set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays) {
        if (p == m_parent) return;
        for (var a = p; a != null; a = a.m_parent) if (a == this) { Debug.LogError("Cannot set a transform's parent to itself or a child."); return; }
        var go = m_gameObject; var wasActive = go != null && go.activeInHierarchy;
        Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
        DetachFromParent();
        if (p != null) { AttachTo(p); if (go != null && p.m_gameObject != null && go.m_scene != p.m_gameObject.m_scene) go.m_scene = p.m_gameObject.m_scene; }
        if (worldPositionStays) {
            position = wp; rotation = wr;
            var ps = p != null ? p.lossyScale : Vector3.one;
            m_localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
        }
        hasChanged = true;
        if (go != null && !go.m_destroyed && wasActive != go.activeInHierarchy) Lifecycle.ActivationChanged(go, !wasActive);
    }
    static float Div(float a, float b) => b == 0 ? a : a / b;
    internal void AttachTo(Transform p) { m_parent = p; p.m_children.Add(this); }
    internal void DetachFromParent() { if (m_parent != null) { m_parent.m_children.Remove(this); m_parent = null; } }

    public Vector3 localPosition { get => m_localPosition; set { m_localPosition = value; hasChanged = true; } }
    public Quaternion localRotation { get => m_localRotation; set { m_localRotation = value.normalized; hasChanged = true; } }
    public Vector3 localScale { get => m_localScale; set { m_localScale = value; hasChanged = true; } }
    public Vector3 position {
        get => m_parent == null ? m_localPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition);
        set => localPosition = m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value);
    }
    public Quaternion rotation {
        get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
        set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
    }
    /// <summary>
    /// Only the world eulerAngles exists here. Unity also offers localEulerAngles, which this stub
    /// lacks.
    /// </summary>
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
    public Matrix4x4 localToWorldMatrix => m_parent == null ? Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale) : m_parent.localToWorldMatrix * Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self) {
        if (relativeTo == Space.Self) localRotation = m_localRotation * Quaternion.AngleAxis(angle, axis);
        else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
    }
    /// <summary>
    /// Unity also has LookAt overloads that take a Transform target. Only world-position targets
    /// exist here.
    /// </summary>
    public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
    public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp); }
}
}
