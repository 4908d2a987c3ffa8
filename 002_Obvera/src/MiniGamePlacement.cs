/*
 * Marks an authored mini-game point in a location prefab. Definition copies its id, kind, area,
 * ground-plane position and yaw into a new MiniSpawn. The height is not kept.
 */
using Obvera.Dedicated;
using UnityEngine;

namespace Obvera
{
    /// <summary>Трансформ авторской точки мини-игры в сцене префаба локации.</summary>
    public sealed class MiniGamePlacement : MonoBehaviour
    {
        public string placementId;
        public string kind;
        public string area;

        public MiniSpawn Definition() => new MiniSpawn
        {
            id = placementId,
            kind = kind,
            area = area,
            x = transform.position.x,
            z = transform.position.z,
            yaw = transform.eulerAngles.y
        };

        void OnDrawGizmos()
        {
            // Mobs draw red, shops yellow and every other kind green. The ray shows which way the
            // point faces.
            Gizmos.color = kind == "mob" ? Color.red : kind == "shop" ? Color.yellow : Color.green;
            Gizmos.DrawWireSphere(transform.position, 0.5f);
            Gizmos.DrawRay(transform.position, transform.forward);
        }
    }
}
