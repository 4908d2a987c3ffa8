/*
 * Marks a work station's zone, such as the sawmill's circle, where a job is started and its
 * bundles are delivered. WorldRadius scales the set radius by the larger absolute horizontal world
 * scale, as the other zones do.
 */
using UnityEngine;

namespace Obvera
{
    [AddComponentMenu("Obvera/Зона рабочей станции")]
    public sealed class WorkStation : MonoBehaviour
    {
        [Min(2)] public float radius = 10;
        public float WorldRadius => radius * Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Abs(transform.lossyScale.z));
    }
}
