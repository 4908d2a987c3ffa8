/*
 * Rectangle in the object's local XZ plane. Contains compares a point's local X and Z against half
 * the size and ignores height, e.g. size 12 accepts ±6 local units; the gizmo draws the same
 * rectangle.
 */
using UnityEngine;

namespace Obvera
{
    [AddComponentMenu("Obvera/Область квестового сбора"), DisallowMultipleComponent]
    public sealed class QuestGatherArea : MonoBehaviour
    {
        public string areaId = "gather_area";
        public Vector2 size = new Vector2(12, 12);
        public bool Contains(Vector3 point)
        {
            Vector3 local = transform.InverseTransformPoint(point);
            return Mathf.Abs(local.x) <= size.x * .5f && Mathf.Abs(local.z) <= size.y * .5f;
        }
        void OnDrawGizmosSelected()
        {
            Matrix4x4 old = Gizmos.matrix;
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireCube(Vector3.zero, new Vector3(size.x, .1f, size.y));
            Gizmos.matrix = old;
        }
    }
}
