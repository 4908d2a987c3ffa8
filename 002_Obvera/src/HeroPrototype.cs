/*
 * Drives two short-lived hero visuals and a settings holder. HeroFallingRound is set up by one
 * Initialize call. Its Update then moves a two-point tracer from a point above and beside the
 * target down onto it, taking a time derived from the speed. On landing it spawns a timed impact
 * prefab and destroys itself. HeroSpellVisual carries per-effect authoring values and plays its
 * clip through WeaponAudioProfile.PlayClip. HeroSystemSettings holds a HeroCatalog and skins, and
 * can preview skill radii as editor gizmos.
 */
using Obvera.Dedicated;
using UnityEngine;

namespace Obvera
{
    /// <summary>Временные траектория и эффект падающего снаряда.</summary>
    public sealed class HeroFallingRound : MonoBehaviour
    {
        Vector3 origin;
        Vector3 destination;
        float born;
        float duration;
        GameObject impact;
        float impactLifetime;
        LineRenderer line;

        /// <summary>
        /// Sets up the round and draws the first frame at the start point. It must run before the
        /// first Update, because Update and Draw read line, born and duration from here.
        /// </summary>
        public void Initialize(Vector3 at, float height, float speed, GameObject prefab, float linger, Material tracer)
        {
            destination = at;
            // The start lies height units up, shifted back in x and forward in z by fixed
            // fractions of height. For height 10 it is at + (-1.6, 10, 1.2).
            origin = at + new Vector3(-height * 0.16f, height, height * 0.12f);
            born = Time.time;
            // Flight time is distance over speed. For height 10 the distance is about 10.2, so at
            // speed 20 the fall takes about 0.51 s. A speed of zero gives an infinite duration, so
            // t stays 0 and the round never lands.
            duration = Vector3.Distance(origin, destination) / speed;
            impact = prefab;
            impactLifetime = linger;
            line = gameObject.AddComponent<LineRenderer>();
            line.material = tracer;
            line.positionCount = 2;
            line.widthMultiplier = 0.07f;
            line.startColor = new Color(1, 0.8f, 0.25f, 0);
            line.endColor = new Color(1, 1, 0.7f, 1);
            Draw(0);
        }

        void Draw(float t)
        {
            Vector3 head = Vector3.Lerp(origin, destination, t);
            // The tail sits 0.65 units behind the head, back toward the origin, so the tracer
            // keeps a fixed length as it falls.
            line.SetPosition(0, head + (origin - destination).normalized * 0.65f);
            line.SetPosition(1, head);
        }

        void Update()
        {
            float t = Mathf.Clamp01((Time.time - born) / duration);
            Draw(t);
            if (t < 1)
                return;
            if (impact)
                Destroy(Instantiate(impact, destination, Quaternion.identity), impactLifetime);
            Destroy(gameObject);
        }
    }

    /// <summary>Настройки импортируемого эффекта умения на теле персонажа.</summary>
    public sealed class HeroSpellVisual : MonoBehaviour
    {
        public bool followTarget = true;
        [Min(0.05f)]
        public float lifetime = 1.5f;
        public bool atSource;

        public bool scaleToRadius;

        public Vector3 anchor;

        [Tooltip("Rotation of the imported effect relative to the character's forward direction.")]
        public float yaw;

        public AudioClip sound;
        [Range(0, 1)] public float volume = 0.45f;

        /// <summary>Запускает звук, назначенный клипу эффекта.</summary>
        public void PlaySound()
        {
            if (sound)
                WeaponAudioProfile.PlayClip(sound, transform.position, volume, 18, 70);
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1, 0.7f, 0.2f);
            // The sphere sits at the anchor offset from the object, with radius 1 when
            // scaleToRadius is set and 0.6 otherwise.
            Gizmos.DrawWireSphere(transform.position + anchor, scaleToRadius ? 1 : 0.6f);
        }
    }

    /// <summary>
    /// Настраиваемый набор систем героев; контроллер и сервер остаются универсальными
    /// для других аватаров, а специфичные способности расширяются как новые данные.
    /// </summary>
    public sealed class HeroSystemSettings : MonoBehaviour
    {
        public HeroCatalog catalog = new HeroCatalog();
        public CharacterSkin[] presentations;
        [Tooltip("Предпросмотр радиусов умений в сцене; центры применения в игре выбирает игрок и проверяет сервер.")]
        public bool previewRanges;

        void OnDrawGizmosSelected()
        {
            if (!previewRanges || catalog?.skills == null)
                return;
            foreach (HeroSkill skill in catalog.skills)
            {
                // Ground-targeted skills draw orange and all others translucent blue. A skill with
                // zero or negative radius draws nothing.
                Gizmos.color = skill.target == "ground" ? new Color(1, 0.5f, 0.1f) : new Color(0.3f, 0.7f, 1, 0.4f);
                if (skill.radius > 0)
                    Gizmos.DrawWireSphere(transform.position, skill.radius);
            }
        }
    }
}
