/*
 * Shows a zone's radius as a square grid mesh laid over the terrain, in edit mode and play mode
 * alike through ExecuteAlways. Rebuild samples MapSurface heights on a 48-by-48 grid centred on
 * the zone and passes the brightness through a property block. Update calls Rebuild again whenever
 * position, scale, radius or brightness differ from the values cached at the last successful
 * build. The preview object and mesh are hidden, never saved, and destroyed in OnDisable. The
 * healing settings are not read in this class, and gizmos draw the radius and the link to the
 * respawn point.
 */
using UnityEngine;

namespace Obvera
{
    [AddComponentMenu("Obvera/Зона безопасности")]
    [ExecuteAlways]
    public sealed class SanctuaryZone : MonoBehaviour
    {
        public string zoneId = "church_sanctuary";
        public string displayName = "Убежище церкви";
        [Min(2)] public float radius = 17;
        [Min(1), InspectorName("Интервал лечения, с")] public float healingInterval = 10;
        [Range(0, 100), InspectorName("Лечение, % максимального HP")] public float healingPercent = 10;
        [Range(0, 100), InspectorName("Восстановление маны, % максимума")] public float manaHealingPercent = 10;
        public Transform respawnPoint;
        public Material fieldMaterial;
        [Range(0, 1)] public float brightness = .7f;

        GameObject visual;
        Mesh mesh;
        Vector3 previousPosition;
        Vector3 previousScale;
        float previousRadius;
        float previousBrightness;
        MapSurface surface;

        /// <summary>
        /// The radius is scaled by the larger absolute horizontal scale, so non-uniform scaling
        /// keeps the zone round: radius 17 with scale (2, 1, 1) gives 34.
        /// </summary>
        public float WorldRadius => radius * Mathf.Max(Mathf.Abs(transform.lossyScale.x),
                                                        Mathf.Abs(transform.lossyScale.z));

        void OnEnable() { Rebuild(); }

        void Update()
        {
            // A missing visual counts as a change, so the build is retried every frame until
            // Rebuild succeeds.
            if (!visual || previousPosition != transform.position || previousScale != transform.lossyScale ||
                previousRadius != radius || previousBrightness != brightness)
                Rebuild();
        }

        public void Rebuild()
        {
            // The surface is looked up once and cached. With no surface or material, Rebuild
            // returns before caching the compared values.
            if (!surface) surface = FindAnyObjectByType<MapSurface>();
            if (!surface || !fieldMaterial) return;

            if (!visual)
            {
                visual = new GameObject("Круг убежища — предпросмотр");
                // HideAndDontSave keeps the preview out of the hierarchy and out of saved scenes,
                // which is why OnDisable destroys it explicitly.
                visual.hideFlags = HideFlags.HideAndDontSave;
                visual.AddComponent<MeshFilter>();
                var renderer = visual.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = fieldMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            const int resolution = 48;
            // Each side of the grid spans 2.12 times the world radius, leaving a margin around the
            // circle. Radius 17 gives a 36.04-unit square with cells of about 0.75 units.
            const float viewSize = 2.12f;
            var vertices = new Vector3[(resolution + 1) * (resolution + 1)];
            var uvs = new Vector2[vertices.Length];
            var triangles = new int[resolution * resolution * 6];
            var extent = WorldRadius * viewSize;
            for (var row = 0; row <= resolution; row++)
                for (var column = 0; column <= resolution; column++)
                {
                    var i = row * (resolution + 1) + column;
                    var x = transform.position.x + (column / (float) resolution - .5f) * extent;
                    var z = transform.position.z + (row / (float) resolution - .5f) * extent;
                    // Each vertex is lifted 0.09 above the sampled height, so the sheet follows
                    // the ground while staying on top of it.
                    vertices[i] = new Vector3(x, surface.Height(x, z) + .09f, z);
                    uvs[i] = new Vector2(column / (float) resolution, row / (float) resolution);
                }
            var t = 0;
            for (var row = 0; row < resolution; row++)
                for (var column = 0; column < resolution; column++)
                {
                    var i = row * (resolution + 1) + column;
                    // Each cell is split into two triangles from its four corners. A row is
                    // resolution + 1 vertices wide, so i + resolution + 1 is the vertex in the
                    // next row.
                    triangles[t++] = i; triangles[t++] = i + resolution + 1; triangles[t++] = i + 1;
                    triangles[t++] = i + 1; triangles[t++] = i + resolution + 1; triangles[t++] = i + resolution + 2;
                }
            if (!mesh) mesh = new Mesh { name = "Круг убежища", hideFlags = HideFlags.HideAndDontSave };
            mesh.Clear();
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            visual.GetComponent<MeshFilter>().sharedMesh = mesh;
            // The property block sets _Strength on this renderer only and leaves the shared
            // material asset unchanged.
            var properties = new MaterialPropertyBlock();
            properties.SetFloat("_Strength", brightness);
            visual.GetComponent<MeshRenderer>().SetPropertyBlock(properties);
            previousPosition = transform.position; previousScale = transform.lossyScale;
            previousRadius = radius; previousBrightness = brightness;
        }

        void OnDisable()
        {
            if (visual)
            {
                // Outside play mode, DestroyImmediate is used instead of Destroy.
                if (Application.isPlaying) Destroy(visual);
                else DestroyImmediate(visual);
            }
            if (mesh)
            {
                if (Application.isPlaying) Destroy(mesh);
                else DestroyImmediate(mesh);
            }
        }

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(.2f, .65f, 1, .7f);
            DrawCircle(transform.position, WorldRadius);
            if (respawnPoint)
            {
                Gizmos.DrawWireSphere(respawnPoint.position + Vector3.up, .6f);
                Gizmos.DrawLine(transform.position, respawnPoint.position);
            }
        }

        /// <summary>
        /// The circle is approximated with 96 segments in the XZ plane at the centre's height,
        /// starting and ending at centre + right × radius.
        /// </summary>
        public static void DrawCircle(Vector3 center, float radius)
        {
            var previous = center + Vector3.right * radius;
            for (var i = 1; i <= 96; i++)
            {
                var angle = i * Mathf.PI * 2 / 96;
                var next = center + new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
                Gizmos.DrawLine(previous, next); previous = next;
            }
        }
    }
}
