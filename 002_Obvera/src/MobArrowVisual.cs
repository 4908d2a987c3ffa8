/*
 * Moves a projectile visual in a straight line from origin to destination over duration seconds,
 * re-aiming at a live target each frame, then destroys itself.
 */
using UnityEngine;

namespace Obvera
{
    public sealed class MobArrowVisual : MonoBehaviour
    {
        public Vector3 origin;
        public Vector3 destination;
        public Transform target;
        public float duration;
        float started;
        LineRenderer line;

        /// <summary>
        /// Sets the start time, so call it once the visual is placed; a creature projectile model
        /// returns early and leaves line null.
        /// </summary>
        public void Initialize(MobArchetype type = null)
        {
            started = Time.time;
            if (type && type.projectileModel)
            {
                Instantiate(type.projectileModel, transform).transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
                return;
            }
            line = OnlineWorld.MakeRing("Снаряд моба", 1f, new Color(0.85f,0.8f,0.58f));
            line.transform.SetParent(transform);
            line.useWorldSpace = true; line.loop = false; line.positionCount = 2; line.widthMultiplier = .045f;
        }
        void Update()
        {
            // Progress fraction with duration floored at 0.05 s to avoid dividing by zero, e.g.
            // 0.3 s elapsed of 0.6 s gives progress = 0.5.
            float progress = (Time.time - started) / Mathf.Max(.05f, duration);
            if (progress >= 1f) { Destroy(gameObject); return; }
            // Aims 1.3 units above the target's pivot while origin stays fixed.
            if (target) destination = target.position + Vector3.up * 1.3f;
            Vector3 p = Vector3.Lerp(origin, destination, progress);
            Vector3 dir = (destination - origin).normalized;
            transform.position = p;
            if (dir.sqrMagnitude > .001f) transform.rotation = Quaternion.LookRotation(dir);
            // Draws a streak whose tail is 0.8 units behind the head.
            if (line) { line.SetPosition(0, p - dir * .8f); line.SetPosition(1, p); }
        }
        void OnDestroy()
        {
            // Only the line fallback has a material to destroy.
            if (line) Destroy(line.material);
        }
    }
}
