/*
 * Declares two standalone enums with no behavior; nothing here uses UnityEngine.
 */
using UnityEngine;

namespace Obvera
{
    /// <summary>
    /// Values are implicit, so Normal is zero and reordering members changes their underlying
    /// numbers.
    /// </summary>
    public enum WorldCursorKind
    {
        Normal,
        Attack,
        Talk,
        Trade,
        Aim,
        AimTarget,
        Interact,
        Loot,
        FarmSickle
    }

    /// <summary>
    /// Loot exists in both enums as separate, unrelated values.
    /// </summary>
    public enum TargetKind
    {
        Player,
        Npc,
        Enemy,
        Monster,
        TrainingDummy,
        Loot
    }
}
