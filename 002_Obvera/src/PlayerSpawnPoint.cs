/*
 * Marker visible only in the editor: the object deactivates itself when play starts and draws a
 * sphere and a vertical line outside play mode.
 */
using UnityEngine;

namespace Obvera
{
    public sealed class PlayerSpawnPoint : MonoBehaviour
    {
        void Awake()
        {
            if (Application.isPlaying) gameObject.SetActive(false);
        }
        void OnDrawGizmos()
        {
            if (Application.isPlaying) return;
            Gizmos.color = new Color(.15f, .85f, 1, .8f);
            Gizmos.DrawWireSphere(transform.position + Vector3.up, 1f);
            Gizmos.DrawLine(transform.position, transform.position + Vector3.up * 3f);
        }
    }
}
