/*
 * Holds small world records: a harvest duration constant, value-type farm road finish, point and
 * walker entries, and the surface and activity enums.
 */
using System;


namespace Obvera.Dedicated
{
    /// <summary>
    /// Duration is a const, so assemblies that read it embed 3 at build time and must be rebuilt
    /// after a change.
    /// </summary>
    public static class QuestHarvestTiming { public const float Duration = 3f; }
    [Serializable]
    public struct FarmRoadFinish
    {
        public string cellId;
        public FarmRoadSurface surface;
    }
    [Serializable]
    public struct FarmRoadPoint
    {
        public float x, z;
    }
    /// <summary>
    /// Default struct values take the first enum members, so an unset surface is Sand and an unset
    /// activity is Walking.
    /// </summary>
    public enum FarmRoadSurface { Sand, Dirt, Stone, City }
    [Serializable]
    public struct FarmWalker
    {
        public int model;
        public float x, z, yaw;
        public FarmWalkerActivity activity;
    }
    public enum FarmWalkerActivity { Walking, Idle, Inside, Work }
}
