using UnityEngine;

// Presentation-only aiming circle: it shrinks over the countdown and faces the camera.
namespace Obvera
{
    public sealed class HeroAimVisual : MonoBehaviour
    {
        public Transform reticle;
        public float duration = 2f, startSize = 1.6f, endSize = 0.85f;
        float born;

        void OnEnable() { born = Time.time; }
        public void SetDuration(float seconds) { duration = Mathf.Max(0.01f, seconds); }
        void LateUpdate()
        {
            if (!reticle) return;
            float progress = Mathf.Clamp01((Time.time - born) / duration);
            reticle.localScale = Vector3.one * Mathf.Lerp(startSize, endSize, progress);
            Camera cam = Camera.main; if (cam) reticle.rotation = cam.transform.rotation;
        }
#if UNITY_EDITOR
        void OnDrawGizmosSelected() { Gizmos.color = Color.red; Gizmos.DrawWireSphere(transform.position, startSize * .5f); }
#endif
    }
}
