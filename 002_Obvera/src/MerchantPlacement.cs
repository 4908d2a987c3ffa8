/*
 * Gives an NPC that also carries NpcPlacement an assortment and a trading range of 1 to 8. When
 * selected, the range is drawn as a circle.
 */
using UnityEngine;

namespace Obvera
{
    [RequireComponent(typeof(NpcPlacement))]
    [AddComponentMenu("Obvera/Торговец")]
    public sealed class MerchantPlacement : MonoBehaviour
    {
        public MerchantAssortment assortment;
        [Range(1, 8)] public float range = 3.3f;

        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1, 0.75f, 0.15f);
            SanctuaryZone.DrawCircle(transform.position, range);
        }
    }
}
