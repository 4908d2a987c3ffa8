/*
 * Configures in the Inspector where and how mobs appear. WorldRadius scales the set radius by the
 * larger absolute horizontal world scale. In play mode, Awake turns off world-boss zones tagged
 * EditorOnly. When selected, the zone draws its radius and, for fixed packs, each slot position
 * with a line to the facing target.
 */
using System;
using Object = UnityEngine.Object;
using UnityEngine;

namespace Obvera
{
    [AddComponentMenu("Obvera/Зона появления мобов")]
    public sealed class MobSpawnZone : MonoBehaviour
    {
        public string zoneId = "night_roads";
        [Min(2)] public float radius = 150;
        [Tooltip("Ночные спавны исчезают на рассвете. Подземелья используют отдельные постоянные размещения."), InspectorName("Ночной моб на основной карте")]
        public bool nightOnly = true;
        [Min(0.05f)] public float packRespawnSeconds = 30;
        [Tooltip("Отвечает на нападение. Дух может вселиться в подходящее существо этой группы."), InspectorName("Мирная нейтральная группа")]
        public bool neutralPassive;
        public MobPackSlot[] pack = Array.Empty<MobPackSlot>();
        public float activationRadius = 52, despawnRadius = 72, spawnMinDistance = 22;
        public int perPlayer = 8, maxAlive = 48;
        [Tooltip("Один мировой босс. Радиус зоны определяет участие группы, время возрождения считается от смерти в UTC.")]
        public bool worldBoss;
        public bool fixedPack;
        [Tooltip("Ориентир, к которому группа поворачивается при появлении и возвращении на место.")]
        public Transform packFacingTarget;
        /// <summary>
        /// The y scale is ignored and the sign is dropped. For example, radius 150 with lossy scale
        /// (2, 1, -3) gives 150 × 3 = 450.
        /// </summary>
        public float WorldRadius => radius * Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Abs(transform.lossyScale.z));
        public MobSpawnWeight[] mobs = Array.Empty<MobSpawnWeight>();

        void Awake()
        {
            // Runs only while playing, so the zone stays active and editable in the editor.
            if (Application.isPlaying && worldBoss && CompareTag("EditorOnly")) gameObject.SetActive(false);
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1f, 0.2f, 0.12f, 0.65f);
            SanctuaryZone.DrawCircle(transform.position, WorldRadius);
            if (fixedPack && pack != null)
                foreach (MobPackSlot slot in pack)
                    if (slot != null)
                    {
                        // TransformPoint applies the zone's position, rotation and scale, so slot
                        // markers follow the zone as it moves.
                        Vector3 position = transform.TransformPoint(slot.localPosition);
                        Gizmos.DrawWireSphere(position, .65f);
                        if (packFacingTarget) Gizmos.DrawLine(position, packFacingTarget.position);
                    }
        }
    }
}
