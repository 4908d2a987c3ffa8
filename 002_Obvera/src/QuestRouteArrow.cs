/*
 * Draws the quest route as a ribbon of constant pixel width. Draw projects the start and the
 * remaining route points to the screen, drops points behind the near plane and points closer than
 * a pixel to the last kept one, builds a mitred strip in screen space and maps it back to world
 * space one unit past the near plane. Initialize must run once before Draw; each Draw rebuilds the
 * mesh from scratch.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Obvera
{
    public sealed class QuestRouteArrow : MonoBehaviour
    {
        Mesh mesh;
        readonly List<Vector2> screen = new List<Vector2>();
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<int> triangles = new List<int>();
        readonly List<Color> colors = new List<Color>();
        readonly Color gold = new Color(1, .72f, .12f);

        public void Initialize(Material material)
        {
            mesh = new Mesh { name = "Quest route screen ribbon" };
            mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        public void Draw(Camera camera, Vector3 start, Vector3[] points, int next)
        {
            mesh.Clear();
            screen.Clear();
            vertices.Clear();
            triangles.Clear();
            colors.Clear();
            Vector3 startScreen = camera.WorldToScreenPoint(start);
            // The start point is kept only when it is in front of the camera; its depth is
            // discarded.
            if (startScreen.z > camera.nearClipPlane) screen.Add(startScreen);
            for (int i = next; i < points.Length; i++)
            {
                Vector3 p = camera.WorldToScreenPoint(points[i]);
                if (p.z <= camera.nearClipPlane) continue;
                Vector2 current = new Vector2(p.x, p.y);
                // Skipping points within one pixel prevents zero-length segments, which would
                // normalize to zero.
                if (screen.Count == 0 || (current - screen[screen.Count - 1]).sqrMagnitude > 1f) screen.Add(current);
            }
            // With fewer than two points the mesh stays cleared and nothing is drawn.
            if (screen.Count < 2) return;
            // 1080 px tall gives 1; 720 gives 0.67, clamped to 0.75; 2160 gives 2, clamped to 1.5.
            float uiScale = Mathf.Clamp(Screen.height / 1080f, .75f, 1.5f);
            for (int n = 0; n < screen.Count; n++)
            {
                Vector2 incoming = n == 0 ? (screen[1] - screen[0]).normalized : (screen[n] - screen[n - 1]).normalized;
                Vector2 outgoing = n == screen.Count - 1 ? incoming : (screen[n + 1] - screen[n]).normalized;
                Vector2 miter = Perp((incoming + outgoing).normalized);
                // Dividing by this cosine keeps the edges parallel through a bend. The 0.5 floor
                // caps sharp turns at twice the width. For example, a 90° turn gives about 0.707
                // and a half-width of about 2.4 px at scale 1.
                float scale = Mathf.Max(.5f, Vector2.Dot(miter, Perp(outgoing)));
                Vector2 offset = miter * (1.7f * uiScale / scale);
                Vertex(camera, screen[n] - offset);
                Vertex(camera, screen[n] + offset);
                if (n > 0)
                {
                    // Two triangles join this pair of vertices to the previous pair.
                    int v = n * 2;
                    triangles.Add(v - 2); triangles.Add(v - 1); triangles.Add(v);
                    triangles.Add(v); triangles.Add(v - 1); triangles.Add(v + 1);
                }
            }
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
        }

        void OnDestroy()
        {
            if (mesh) Destroy(mesh);
        }

        int Vertex(Camera camera, Vector2 p)
        {
            int index = vertices.Count;
            // Maps a screen point back to world space one unit past the near plane.
            vertices.Add(camera.ScreenToWorldPoint(new Vector3(p.x, p.y, camera.nearClipPlane + 1f)));
            colors.Add(gold);
            return index;
        }

        static Vector2 Perp(Vector2 d) => new Vector2(-d.y, d.x);
    }
}
