/*
 * Holds Inspector values for the night and day rules: a gold model, the dawn, night and bell
 * sounds, and the time before the first night. It also sets respawn and player attack timing and
 * range, brightness levels from 0 to 1 for explored and unexplored ground, and night haze. It has
 * no behaviour of its own.
 */
using UnityEngine;

namespace Obvera
{
    [AddComponentMenu("Obvera/Правила ночного мира")]
    public sealed class NightWorldSettings : MonoBehaviour
    {
        public GameObject goldModel;
        public AudioClip dawnSound, nightSound, churchBells;
        [Tooltip("Реальные секунды до первой ночи для задания об убежище"), Min(1f)] public float warningSeconds = 60;
        public float respawnSeconds = 8f, playerAttackInterval = 1.25f, playerWindup = .28f, playerAttackRange = 1.8f;
        [Range(0f, 1f)] public float exploredBrightness = .24f;
        [Tooltip("Яркость исследованной местности днём"), Range(0f, 1f)] public float dayExploredBrightness = .72f;
        [Tooltip("Дневной силуэт ещё не исследованного окружения; скрытые существа не показываются"), Range(0f, 1f)] public float dayUnexploredBrightness = .38f;
        [Range(0f, 1f)] public float nightHaze = .28f;
    }
}
