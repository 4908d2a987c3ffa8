using UnityEngine;

// Procedural wide arc drawn for the sword sweep.
namespace Obvera
{
    public sealed class HeroCleaveSweep : MonoBehaviour
    {
        const float angle = 210f;
        [Range(0.01f, 1f)] public float thickness = .3f;
        [Min(0.05f)] public float duration = .48f;
        public float height = .85f;
        public Material material; Mesh mesh; MeshRenderer render; float born;
        MaterialPropertyBlock block;

        void OnEnable()
        {
            if (!Application.isPlaying) return; born = Time.time;
            block = new MaterialPropertyBlock();
            if (mesh) Destroy(mesh);
            mesh = new Mesh { name = "Размах меча" };
            const int segments = 40; Vector3[] v = new Vector3[(segments + 1) * 2]; Vector2[] u = new Vector2[v.Length];
            Color[] c = new Color[v.Length]; int[] tri = new int[segments * 6];
            for (int i = 0; i <= segments; i++)
            {
                float f = (float)i / segments, a = Mathf.Lerp(-angle * .5f, angle * .5f, f) * Mathf.Deg2Rad;
                Vector3 outer = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                v[i * 2] = outer * (1f - thickness); v[i * 2 + 1] = outer;
                u[i * 2] = new Vector2(f, 0f); u[i * 2 + 1] = new Vector2(f, 1f);
                c[i * 2] = new Color(1f, .35f, .1f, 0f); c[i * 2 + 1] = new Color(1f, .9f, .55f, Mathf.Sin(f * Mathf.PI));
                if (i < segments) { int t = i * 6, b = i * 2; tri[t] = b; tri[t + 1] = b + 1; tri[t + 2] = b + 2; tri[t + 3] = b + 1; tri[t + 4] = b + 3; tri[t + 5] = b + 2; }
            }
            mesh.vertices = v; mesh.uv = u; mesh.colors = c; mesh.triangles = tri; mesh.RecalculateBounds();
            MeshFilter filter = GetComponent<MeshFilter>(); if (!filter) filter = gameObject.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh; render = GetComponent<MeshRenderer>(); if (!render) render = gameObject.AddComponent<MeshRenderer>();
            render.sharedMaterial = material;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        void Update()
        {
            float progress = Mathf.Clamp01((Time.time - born) / duration);
            transform.localScale = Vector3.one * Mathf.Lerp(.3f, 1f, progress);
            transform.localPosition = Vector3.up * height;
            block.SetColor("_Tint", new Color(1f, 1f, 1f, Mathf.Sin(progress * Mathf.PI)));
            render.SetPropertyBlock(block);
        }
        void OnDestroy() { if (mesh) Destroy(mesh); }
#if UNITY_EDITOR
        void OnDrawGizmosSelected() { Gizmos.color = Color.yellow; Gizmos.DrawWireSphere(transform.position, 1f); }
#endif
    }
}
