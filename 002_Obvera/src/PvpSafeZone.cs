/*
 * Outlines a PvP safe zone in the object's local XZ plane as a polygon, a rectangle or a circle,
 * and exports it as world-space points in a PvpZoneDefinition. The gizmo draws that exported
 * outline as a closed loop 0.2 above the object, so the scene view matches the data.
 */
using Obvera.Dedicated;
using UnityEngine;

namespace Obvera
{
    [AddComponentMenu("Obvera/PvP/Безопасная зона PvP")]
    public sealed class PvpSafeZone : MonoBehaviour
    {
        public enum Shape { Polygon, Rectangle, Circle }
        public string zoneId = "safe_zone";
        public string displayName = "Безопасная зона";
        public Shape shape;
        public Vector2 size = new Vector2(20, 20);
        [Min(.1f)] public float radius = 10;
        public Vector2[] vertices =
        {
            new Vector2(-10, -10), new Vector2(10, -10), new Vector2(10, 10), new Vector2(-10, 10)
        };

        public PvpZoneDefinition Definition()
        {
            // A circle becomes 64 points; a polygon uses its vertices as given, so an empty array
            // yields a zone with no points.
            int count = shape == Shape.Circle ? 64 : shape == Shape.Rectangle ? 4 : vertices.Length;
            var points = new PvpPoint[count];
            for (int i = 0; i < count; i++)
            {
                // Rectangle corners run (-x,-y), (+x,-y), (+x,+y), (-x,+y); for size 20×10 that is
                // (-10,-5), (10,-5), (10,5), (-10,5).
                Vector2 local = shape == Shape.Circle
                    ? new Vector2(Mathf.Cos(i * Mathf.PI * 2 / count), Mathf.Sin(i * Mathf.PI * 2 / count)) * radius
                    : shape == Shape.Rectangle
                        ? new Vector2(i is 0 or 3 ? -size.x / 2 : size.x / 2, i < 2 ? -size.y / 2 : size.y / 2)
                        : vertices[i];
                // Local X and Y map onto X and Z, the object's rotation and scale are applied, and
                // world Y is dropped.
                Vector3 world = transform.TransformPoint(new Vector3(local.x, 0, local.y));
                points[i] = new PvpPoint { x = world.x, z = world.z };
            }
            return new PvpZoneDefinition { id = zoneId, name = displayName, vertices = points };
        }
        void OnDrawGizmos()
        {
            Gizmos.color = new Color(.15f, .8f, 1, .85f);
            var d = Definition();
            for (int i = 0; i < d.vertices.Length; i++)
            {
                // The modulo joins the last point back to the first; with no points the loop draws
                // nothing.
                PvpPoint a = d.vertices[i], b = d.vertices[(i + 1) % d.vertices.Length];
                Gizmos.DrawLine(new Vector3((float)a.x, transform.position.y + .2f, (float)a.z),
                    new Vector3((float)b.x, transform.position.y + .2f, (float)b.z));
            }
        }
    }
}
