// Stand-in for the engine API: colliders and Physics queries. Raycasts hit box, sphere and capsule colliders,
// a MeshCollider by its bounds, and a TerrainCollider by its heights; layer masks and triggers apply.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {

/// <summary>
/// Answers raycasts by walking the enabled colliders on active GameObjects whose layer is in the
/// mask. Each collider type intersects the ray in its own way, and the hits are sorted by distance.
/// Transforms are read at call time, so no simulation step is involved.
/// </summary>
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct RaycastHit {
    internal Collider m_Collider;
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider => m_Collider;
}


public class Collider : Component {
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Bounds bounds => Renderer.WorldBounds(transform, LocalBounds);
    internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
    // Local-space box test shared by box and mesh colliders.
    internal bool RaycastBox(Ray ray, Bounds local, float max, out RaycastHit hit) {
        hit = default;
        var w2l = transform.worldToLocalMatrix; var l2w = transform.localToWorldMatrix;
        var o = w2l.MultiplyPoint3x4(ray.origin); var d = w2l.MultiplyVector(ray.direction);
        if (d.sqrMagnitude < 1e-20f) return false;
        var lr = new Ray(o, d); var scale = d.magnitude;
        if (local.Contains(o)) return false; // a ray that starts inside a collider does not hit it
        if (!local.IntersectRay(lr, out var ld)) return false;
        var lp = lr.GetPoint(ld);
        var wp = l2w.MultiplyPoint3x4(lp); var dist = ld / scale;
        if (dist > max) return false;
        // Normal: the face the local hit point lies on.
        var rel = lp - local.center; var e = local.extents; Vector3 n = Vector3.zero; float best = -1;
        for (int i = 0; i < 3; i++) { var f = e[i] > 1e-6f ? Math.Abs(rel[i]) / e[i] : 0; if (f > best) { best = f; n = Vector3.zero; n[i] = Math.Sign(rel[i]) == 0 ? 1 : Math.Sign(rel[i]); } }
        hit = new RaycastHit { m_Collider = this, point = wp, distance = dist, normal = l2w.inverse.transpose.MultiplyVector(n).normalized };
        return true;
    }
    internal virtual bool Cast(Ray ray, float max, out RaycastHit hit) => RaycastBox(ray, LocalBounds, max, out hit);
}

public class BoxCollider : Collider {
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    internal override Bounds LocalBounds => new Bounds(center, size);
}

public class SphereCollider : Collider {
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2f);
    float WorldRadius { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
    internal override bool Cast(Ray ray, float max, out RaycastHit hit) {
        hit = default;
        var c = transform.TransformPoint(center);
        if ((ray.origin - c).sqrMagnitude < WorldRadius * WorldRadius || !Physics.RaySphere(ray, c, WorldRadius, out var t) || t > max) return false;
        var p = ray.GetPoint(t);
        hit = new RaycastHit { m_Collider = this, point = p, distance = t, normal = (p - c).normalized };
        return true;
    }
}

public class CapsuleCollider : Collider {
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
    internal override Bounds LocalBounds { get { var s = Vector3.one * radius * 2f; s[direction] = Math.Max(height, radius * 2f); return new Bounds(center, s); } }
    internal override bool Cast(Ray ray, float max, out RaycastHit hit) {
        hit = default;
        var ls = transform.lossyScale; var axisLocal = Vector3.zero; axisLocal[direction] = 1f;
        float r = 0; for (int i = 0; i < 3; i++) if (i != direction) r = Math.Max(r, Math.Abs(ls[i]));
        r *= radius;
        var half = Math.Max(0f, Math.Abs(ls[direction]) * height * 0.5f - r);
        var c = transform.TransformPoint(center); var axis = transform.TransformDirection(axisLocal).normalized;
        Vector3 a = c - axis * half, b = c + axis * half;
        float best = float.MaxValue; Vector3 normal = Vector3.zero;
        var along = Mathf.Clamp(Vector3.Dot(ray.origin - a, axis), 0, 2 * half);
        if ((ray.origin - (a + axis * along)).sqrMagnitude < r * r) return false;
        // Cylinder side.
        var d = ray.direction; var m = ray.origin - a; var ab = b - a;
        var dPerp = d - axis * Vector3.Dot(d, axis); var mPerp = m - axis * Vector3.Dot(m, axis);
        float qa = Vector3.Dot(dPerp, dPerp), qb = 2 * Vector3.Dot(dPerp, mPerp), qc = Vector3.Dot(mPerp, mPerp) - r * r;
        if (qa > 1e-12f) {
            var disc = qb * qb - 4 * qa * qc;
            if (disc >= 0) {
                var t = (-qb - (float)Math.Sqrt(disc)) / (2 * qa);
                if (t < 0 && qc <= 0) t = 0;
                if (t >= 0) { var p = ray.GetPoint(t); var s = Vector3.Dot(p - a, axis); if (s >= 0 && s <= ab.magnitude) { best = t; var onAxis = a + axis * s; normal = (p - onAxis).normalized; } }
            }
        }
        foreach (var end in new[] { a, b })
            if (Physics.RaySphere(ray, end, r, out var t) && t < best) { best = t; normal = (ray.GetPoint(t) - end).normalized; }
        if (best == float.MaxValue || best > max) return false;
        hit = new RaycastHit { m_Collider = this, point = ray.GetPoint(best), distance = best, normal = normal };
        return true;
    }
}

public class MeshCollider : Collider {
    public Mesh sharedMesh { get; set; }
    internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
}

public class TerrainCollider : Collider {
    public TerrainData terrainData { get; set; }
    internal override Bounds LocalBounds => terrainData != null ? new Bounds(terrainData.size * 0.5f, terrainData.size) : new Bounds(Vector3.zero, Vector3.zero);
    internal override bool Cast(Ray ray, float max, out RaycastHit hit) {
        hit = default;
        if (terrainData == null) return false;
        var origin = transform.position; var size = terrainData.size;
        // Clip the ray to the terrain's box (heights 0..size.y), then march and refine on the height field.
        var box = new Bounds(origin + new Vector3(size.x, size.y, size.z) * 0.5f, new Vector3(size.x, Math.Max(size.y, 0.001f), size.z));
        if (!box.IntersectRay(ray, out var t0)) return false;
        float Height(Vector3 p) => origin.y + terrainData.GetInterpolatedHeight((p.x - origin.x) / size.x, (p.z - origin.z) / size.z);
        float Above(float t) { var p = ray.GetPoint(t); return p.y - Height(p); }
        var tEnd = Math.Min(max, t0 + box.size.magnitude + 0.01f);
        var step = Math.Max(0.05f, Math.Min(size.x, size.z) / Math.Max(16, terrainData.heightmapResolution));
        float prevT = t0, prev = Above(t0);
        if (prev <= 0) return Finish(ray, t0, max, out hit);
        for (var t = t0 + step; t <= tEnd + step; t += step) {
            var tt = Math.Min(t, tEnd); var cur = Above(tt);
            if (cur <= 0) {
                float lo = prevT, hi = tt;
                for (int i = 0; i < 24; i++) { var mid = (lo + hi) * 0.5f; if (Above(mid) > 0) lo = mid; else hi = mid; }
                return Finish(ray, hi, max, out hit);
            }
            prevT = tt; prev = cur;
            if (tt >= tEnd) break;
        }
        return false;
    }
    bool Finish(Ray ray, float t, float max, out RaycastHit hit) {
        hit = default;
        if (t > max) return false;
        var p = ray.GetPoint(t); var o = transform.position; var s = terrainData.size;
        hit = new RaycastHit { m_Collider = this, point = p, distance = t, normal = terrainData.GetInterpolatedNormal((p.x - o.x) / s.x, (p.z - o.z) / s.z) };
        return true;
    }
}


public static class Physics {
    public const int DefaultRaycastLayers = -5, AllLayers = -1;
    public static bool queriesHitTriggers { get; set; } = true;
    /// <summary>
    /// Empty here; the casts below read each transform at call time, so there is nothing to sync.
    /// </summary>
    public static void SyncTransforms() { }

    internal static bool RaySphere(Ray ray, Vector3 c, float r, out float t) {
        var m = ray.origin - c; var b = Vector3.Dot(m, ray.direction); var cc = Vector3.Dot(m, m) - r * r;
        t = 0;
        if (cc > 0 && b > 0) return false;
        var disc = b * b - cc;
        if (disc < 0) return false;
        t = Math.Max(0f, -b - (float)Math.Sqrt(disc));
        return true;
    }
    static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) {
        bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
        foreach (var go in GameObject.s_all.ToArray()) {
            if (Object.IsNull(go) || ((1 << go.layer) & mask) == 0 || !go.activeInHierarchy) continue;
            foreach (var c in go.m_components) if (c is Collider col && col.enabled && !col.m_destroyed && (triggers || !col.isTrigger)) yield return col;
        }
    }
    static List<RaycastHit> Hits(Ray ray, float max, int mask, QueryTriggerInteraction q) {
        var list = new List<RaycastHit>();
        if (ray.direction.sqrMagnitude < 1e-12f) return list;
        foreach (var c in Colliders(mask, q)) if (c.Cast(ray, max, out var h)) list.Add(h);
        list.Sort((a, b) => a.distance.CompareTo(b.distance));
        return list;
    }
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
        var h = Hits(ray, maxDistance, layerMask, queryTriggerInteraction); hitInfo = h.FirstOrDefault(); return h.Count > 0;
    }
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
    /// <summary>
    /// Hits come sorted nearest first here, unlike Unity, whose RaycastAll returns them in no set
    /// order.
    /// </summary>
    public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Hits(ray, maxDistance, layerMask, queryTriggerInteraction).ToArray();
}
}
