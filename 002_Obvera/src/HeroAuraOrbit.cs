using UnityEngine;

// Moves the points of each ribbon along a rising orbit around the hero.
namespace Obvera
{
    public sealed class HeroAuraOrbit : MonoBehaviour
    {
        public LineRenderer[] ribbons; public float radius = .65f, height = 1.9f, speed = 2f;
        [Range(10, 180)] public float arc = 90f;
        void LateUpdate()
        {
            for (int r = 0; r < ribbons.Length; r++)
            {
                LineRenderer line = ribbons[r]; if (!line) continue;
                for (int p = 0; p < line.positionCount; p++)
                {
                    float u = (float)p / (line.positionCount - 1), angle = Time.time * speed +
                        r * Mathf.PI * 2f / ribbons.Length + u * arc * Mathf.Deg2Rad;
                    float y = Mathf.Repeat(Time.time * .3f + (float)r / ribbons.Length + u * .2f, 1f) * height;
                    line.SetPosition(p, new Vector3(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius));
                }
            }
        }
#if UNITY_EDITOR
        void OnDrawGizmosSelected() { Gizmos.color = Color.cyan; Gizmos.DrawWireCube(transform.position + Vector3.up * height * .5f, new Vector3(radius * 2f, height, radius * 2f)); }
#endif
    }
}
