/*
 * Returns the ground height under an x, z point. It casts a ray 600 units down from y 250 against
 * groundMask, ignoring triggers. A miss returns 0, so ground below -350 is never found.
 */
using UnityEngine;

namespace Obvera
{
    /// <summary>
    /// Высота поверхности карты по лучу сверху вниз.
    /// </summary>
    public sealed class MapSurface : MonoBehaviour
    {
        public LayerMask groundMask = 1 << 8;

        public float Height(float x, float z)
        {
            Vector3 start = new Vector3(x, 250, z);
            return Physics.Raycast(start, Vector3.down, out RaycastHit hit, 600,
                       groundMask, QueryTriggerInteraction.Ignore)
                ? hit.point.y
                : 0;
        }
    }
}
