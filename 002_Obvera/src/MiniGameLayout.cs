/*
 * Bundles the client-side assets and settings of one mini-game. These include navigation data, a
 * minimap with its bounds, player and mob models with walk speeds and scale, effect prefabs, music
 * and sounds, and the MiniGameDefinition rules. It only holds data.
 */
using Obvera.Dedicated;
using UnityEngine;
using UnityEngine.Serialization;

namespace Obvera
{
    /// <summary>Клиентское оформление мини-игры и её правила.</summary>
    public sealed class MiniGameLayout : MonoBehaviour
    {
        public TextAsset navigation;
        public Texture2D minimap;
        public Vector2 mapMin;
        public Vector2 mapMax;
        public GameObject playerModel;
        public GameObject mobModel;
        [Tooltip("Original UnitUI walk animation speeds, converted from Warcraft units to metres.")]
        public float playerAnimationWalkSpeed = 7.5f;
        [Tooltip("Original UnitUI walk animation speeds, converted from Warcraft units to metres.")]
        public float mobAnimationWalkSpeed = 6;
        [Min(0.01f)] public float playerModelScale = 1;
        public GameObject rootsEffect;
        public GameObject blinkEffect;
        public GameObject thawEffect;
        public GameObject leapCasterEffect;
        public GameObject thawEndEffect;
        public GameObject auraEffect;
        public GameObject reviveEffect;
        public AudioClip music;
        [Range(0.1f, 2)] public float musicPitch = 1.5f;
        /// <summary>
        /// Values serialized under musicOffset still load into this field.
        /// </summary>
        [FormerlySerializedAs("musicOffset"), Min(0)] public float musicStartDelay = 1;
        public AudioClip deathSound;
        public AudioClip reviveSound;
        public MiniGameDefinition rules = new MiniGameDefinition();
    }
}
