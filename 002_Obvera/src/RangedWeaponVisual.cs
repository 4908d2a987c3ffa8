/*
 * Drives a legacy Animation clip by hand so an attack pose follows server timing rather than clip
 * speed. Begin freezes the clip, and LateUpdate scrubs it from zero toward releaseTime over the
 * server windup. Release snaps it to releaseTime, hides the embedded projectile and returns the
 * muzzle position for spawning. LateUpdate then plays the rest of the clip over the recovery time
 * and calls Cancel. Execution order 900 makes the sampled pose land after default-order scripts
 * each frame. The next Begin shows the embedded projectile again.
 */
using UnityEngine;

namespace Obvera
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(900)]
    public sealed class RangedWeaponVisual : MonoBehaviour
    {
        public Animation animationPlayer;
        public string attackClip;
        [Tooltip("Time of arrow release / muzzle flash in the original Warcraft clip.")]
        [Min(0)] public float releaseTime;
        public Transform muzzle;
        [Tooltip("The arrow animated inside the Warcraft mesh. Hidden after the real projectile is released.")]
        public Transform embeddedProjectile;
        public AudioClip launchSound;

        public bool Active { get; private set; }
        public bool Released { get; private set; }
        public float PoseTime { get; private set; }
        public Vector3 MuzzlePosition => muzzle ? muzzle.position : transform.position;

        float began;
        float releasedAt;
        float windup;
        float recovery;
        Vector3 projectileScale;

        public void Begin(float serverWindup, float interval)
        {
            // Without a player, a known clip and a muzzle, nothing starts and Active stays false.
            if (!animationPlayer || string.IsNullOrEmpty(attackClip) || animationPlayer[attackClip] == null || !muzzle) return;

            Active = true;
            Released = false;
            // The embedded arrow hidden by the last release shows again for this windup.
            if (embeddedProjectile && embeddedProjectile.localScale == Vector3.zero) embeddedProjectile.localScale = projectileScale;
            began = Time.time;
            windup = Mathf.Max(0.001f, serverWindup);
            // Recovery fits both the clip tail and the time left before the next attack, with a
            // floor of 0.1 s. For example, length 1.2, releaseTime 0.5, interval 1.5 and windup
            // 0.6 give min(0.7, 0.85) = 0.7.
            recovery = Mathf.Max(0.1f, Mathf.Min(animationPlayer[attackClip].length - releaseTime,
                                                  interval - windup - 0.05f));
            PoseTime = 0;
            SamplePose();
        }

        public Vector3 Release()
        {
            // A Release without a Begin starts with near-zero windup and an interval long enough
            // that recovery covers the whole clip tail.
            if (!Active) Begin(0.001f, animationPlayer && animationPlayer[attackClip] != null
                               ? animationPlayer[attackClip].length + 0.1f : 1f);
            if (!Active) return MuzzlePosition;

            Released = true;
            releasedAt = Time.time;
            PoseTime = releaseTime;
            SamplePose();
            return MuzzlePosition;
        }

        public void Cancel()
        {
            Active = false;
            // SamplePose froze the clip at speed 0, so its normal speed is restored here.
            if (animationPlayer && animationPlayer[attackClip] != null) animationPlayer[attackClip].speed = 1f;
        }

        void LateUpdate()
        {
            if (!Active) return;
            var state = animationPlayer[attackClip];
            if (Released)
            {
                var t = (Time.time - releasedAt) / recovery;
                if (t >= 1f) { Cancel(); return; }
                PoseTime = Mathf.Lerp(releaseTime, state.length, t);
            }
            else
            {
                // The pose stays just short of releaseTime, so only Release reaches the release
                // pose. For example, windup 0.6 and releaseTime 0.5 give 0.25 after 0.3 s. If no
                // Release comes within two seconds past the windup, the attack cancels.
                PoseTime = Mathf.Min(Mathf.Max(0, releaseTime - 0.001f), (Time.time - began) / windup * releaseTime);
                if (Time.time - began > windup + 2f) { Cancel(); return; }
            }
            SamplePose();
        }

        void SamplePose()
        {
            animationPlayer.Play(attackClip);
            var state = animationPlayer[attackClip];
            state.wrapMode = WrapMode.ClampForever;
            state.speed = 0;
            state.time = PoseTime;
            animationPlayer.Sample();
            if (embeddedProjectile && Released && embeddedProjectile.localScale != Vector3.zero)
            {
                projectileScale = embeddedProjectile.localScale;
                embeddedProjectile.localScale = Vector3.zero;
            }
        }

        void OnDisable() { Cancel(); }

        void OnDrawGizmosSelected()
        {
            if (!muzzle) return;
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireSphere(muzzle.position, .09f);
            Gizmos.DrawLine(transform.position, muzzle.position);
        }
    }
}
