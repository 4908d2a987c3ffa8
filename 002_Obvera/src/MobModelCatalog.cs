/*
 * Holds the list of mob archetypes, plus two serializable entries for spawns: a weight with a
 * density percent from 1 to 500, and a pack slot with a zone-relative position.
 */
using System;
using Object = UnityEngine.Object;
using UnityEngine;

namespace Obvera
{
    [Serializable]
    public sealed class MobSpawnWeight { public MobArchetype type; [Min(1)] public int weight = 7; [Range(1, 500), Tooltip("Плотность относительно базового состава, %")] public int densityPercent = 100; }
    [Serializable]
    public sealed class MobPackSlot { public MobArchetype type; [Tooltip("Позиция относительно центра зоны")] public Vector3 localPosition; }

    public sealed class MobModelCatalog : ScriptableObject { public MobArchetype[] mobs; }
}
