/*
 * Scene marker for a quest objective position, keyed by questId, objectiveId and version; it
 * deactivates itself at play start and draws a 2.5-radius ring with a vertical line in the editor.
 */
using UnityEngine;

namespace Obvera
{
    [AddComponentMenu("Obvera/Точка задания")]
    public sealed class QuestWaypoint : MonoBehaviour
    {
        public string questId, objectiveId;
        [Min(1)] public int version = 1;
        void Awake()
        {
            if (Application.isPlaying) gameObject.SetActive(false);
        }
        void OnDrawGizmos()
        {
            Gizmos.color = new Color(1, .75f, .1f);
            SanctuaryZone.DrawCircle(transform.position, 2.5f);
            Gizmos.DrawLine(transform.position, transform.position + Vector3.up * 3f);
        }
    }
}
