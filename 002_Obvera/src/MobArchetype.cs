/*
 * Describes one hostile NPC type as an asset. It covers identity and models, the selection volume,
 * the cleave clip and its contact time, model scale and yaw, sound sets, an optional projectile,
 * and combat, reward and range values. It only holds data, so behaviour comes from whatever code
 * reads the asset.
 */
using System;
using UnityEngine;

namespace Obvera
{
    /// <summary>Настройки отдельного вида враждебного NPC.</summary>
    [CreateAssetMenu(menuName = "Obvera/Тип моба")]
    public sealed class MobArchetype : ScriptableObject
    {
        public string id = "new_mob";
        public string displayName = "Новый противник";
        public GameObject model;
        [Tooltip("Модель с оригинальной геометрией смерти, если она отличается от живой")]
        public GameObject deathModel;
        [Min(0.05f)] public float selectionRadius = 0.65f;
        [Min(0.05f)] public float selectionHeight = 2.6f;
        [Tooltip("Клип замаха по сектору и момент контакта дубины в секундах.")]
        public string cleaveAnimation;
        [Min(0.01f)] public float cleaveContactTime = 0.6f;
        public Vector3 modelScale = Vector3.one;
        public float modelYaw = 90;
        /// <summary>
        /// Each sound list starts as an empty array, so new assets never hold null lists.
        /// </summary>
        public AudioClip[] attackSounds = Array.Empty<AudioClip>();
        public AudioClip[] impactSounds = Array.Empty<AudioClip>();
        [Range(0.5f, 2)] public float voicePitch = 1;
        public AudioClip[] selectionSounds = Array.Empty<AudioClip>();
        public AudioClip[] moveSounds = Array.Empty<AudioClip>();
        public AudioClip[] extraSounds = Array.Empty<AudioClip>();
        public AudioClip deathSound;
        public GameObject projectileModel;
        [Min(0)]
        [Tooltip("Скорость снаряда в м/с. 0 — удар ближнего боя.")]
        public float projectileSpeed;
        public AudioClip projectileSound;
        [Min(0)] public float armor;
        public int health = 20;
        public int damage = 10;
        public int experience = 3;
        public int goldMin = 5;
        public int goldMax = 5;
        [Range(0, 1)] public float goldChance = .5f;
        public float speed = 3.2f;
        public float aggroRange = 10;
        public float leashRange = 25;
        public float attackRange = 1.65f;
        public float attackInterval = 1.6f;
        public float windup = 0.35f;
    }
}
