/*
 * Marks a spot in the scene view with an orange wire sphere one unit above its position, and
 * switches its own GameObject off as soon as play mode starts.
 */
using UnityEngine;

namespace Obvera
{
    /// <summary>
    /// Editor-only debugging marker for the authored arena dummy; it deactivates itself in play mode.
    /// </summary>
    public sealed class TrainingDummyPlacement : MonoBehaviour
    {
        [HideInInspector] public string targetId = "training-dummy-1";

        void Awake()
        {
            if (Application.isPlaying) gameObject.SetActive(false);
        }

        void OnDrawGizmos()
        {
            if (Application.isPlaying) return;
            Gizmos.color = new(1f, 0.7f, 0.15f);
            Gizmos.DrawWireSphere(transform.position + Vector3.up, 0.3f);
        }
    }
}
