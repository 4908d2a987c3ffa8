/*
 * Holds an area size on x and z and a slope limit from .05 to 1. It draws a green wire box one
 * unit tall at its position, without applying rotation or scale.
 */
using UnityEngine;

namespace Obvera
{
    [AddComponentMenu("Obvera/Проход на добавленный участок")]
    public sealed class NavigationAccessArea : MonoBehaviour
    {
        public Vector2 size = new(10, 24);
        [Range(0.05f, 1f)]
        public float maxSlope = .65f;

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(.3f, 1f, .3f, .6f);
            Gizmos.DrawWireCube(transform.position, new Vector3(size.x, 1, size.y));
        }
    }
}
