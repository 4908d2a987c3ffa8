/*
 * Shows a marker at a clicked point. It scrubs its "Stand" clip frozen at speed 0, fades out over
 * the final FadeDuration and then deactivates itself. The lifetime is the shorter of
 * InwardDuration and the clip length, and timing uses unscaled time, so a changed time scale does
 * not slow it. Show may be called again at any time to restart it.
 */
using UnityEngine;

namespace Obvera
{
    public sealed class MoveCommandMarker : MonoBehaviour
    {
        const float InwardDuration = .65f, FadeDuration = .16f;
        Animation animationPlayer;
        AnimationState stand;
        Renderer[] renderers;
        MaterialPropertyBlock properties;
        float shownAt, lifetime;

        void Awake()
        {
            animationPlayer = GetComponentInChildren<Animation>();
            renderers = GetComponentsInChildren<Renderer>();
            properties = new MaterialPropertyBlock();
            if (animationPlayer)
            {
                animationPlayer.playAutomatically = false;
                animationPlayer.cullingType = AnimationCullingType.AlwaysAnimate;
                stand = animationPlayer["Stand"];
            }
            lifetime = stand != null ? Mathf.Min(InwardDuration, stand.length) : InwardDuration;
        }

        public void Show(Vector3 position)
        {
            transform.position = position;
            gameObject.SetActive(true);
            shownAt = Time.unscaledTime;
            SetAlpha(1f);
            if (stand == null) return;
            animationPlayer.Stop();
            // With speed 0 the clip never advances on its own; Sample in Update sets its time each
            // frame.
            stand.wrapMode = WrapMode.ClampForever; stand.speed = 0f;
            animationPlayer.Play("Stand");
            Sample(0f);
        }

        void Sample(float elapsed)
        {
            if (stand == null) return;
            stand.time = elapsed;
            animationPlayer.Sample();
        }

        void SetAlpha(float alpha)
        {
            // A property block changes the tint per renderer without creating material instances.
            properties.SetColor("_Tint", new Color(.3f, 1f, .08f, alpha));
            foreach (Renderer renderer in renderers) renderer.SetPropertyBlock(properties);
        }

        void Update()
        {
            float elapsed = Time.unscaledTime - shownAt;
            if (elapsed >= lifetime) { gameObject.SetActive(false); return; }
            // The alpha stays at 1 until the last FadeDuration. For example, at elapsed .55 with
            // lifetime .65, (.65 − .55) / .16 gives alpha .625.
            Sample(elapsed); SetAlpha(Mathf.Clamp01((lifetime - elapsed) / FadeDuration));
        }
    }
}
