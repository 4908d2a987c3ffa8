/*
 * Data for one gathering profession. ProfessionArchetype is an asset holding the profession's
 * identity, resource, skin, day-only flag, capacity, bundle settings and swing timings, plus an
 * ordered list of tiers. Each tier gives a bundle threshold together with wood per hit and gold
 * per bundle.
 */
using System;
using UnityEngine;

namespace Obvera
{
    [Serializable]
    public sealed class ProfessionMasteryTier
    {
        [Min(0)]
        public int bundlesRequired = 0;
        [Min(1)]
        public int woodPerHit = 1;
        [Min(1)]
        public int bundleGold = 2;
    }

    [CreateAssetMenu(menuName = "Obvera/Профессия")]
    public sealed class ProfessionArchetype : ScriptableObject
    {
        public string id = "woodcutter";
        public string displayName = "Лесоруб";
        public string resource = "wood";
        public ProfessionMasteryTier[] tiers = Array.Empty<ProfessionMasteryTier>();
        public bool dayOnly = true;
        public CharacterSkin skin;

        /// <summary>
        /// These Min attributes limit values only in the Inspector; assignments from code are not
        /// clamped.
        /// </summary>
        [Min(1)] public int capacity = 10;
        [Min(1)] public int bundleSize = 10;
        [Min(1)] public int bundleGold = 2;
        [Min(.5f)] public float interval = 1.25f;
        [Min(.05f)] public float windup = .4f;
    }
}
