/*
 * Scene data for a PvE dungeon: the shared rule definition, six entrance points drawn as cyan
 * gizmos, per-mob health and damage overrides, combat and boss-arena bounds, navigation data, and
 * a minimap with its world rectangle.
 */
using System;
using UnityEngine;
using Obvera.Dedicated;

namespace Obvera;

[AddComponentMenu("Obvera/PvE/Подземелье")]
public sealed class DungeonLayout : MonoBehaviour
{
    public Dedicated.DungeonDefinition rules = new();
    public Transform[] entrance = new Transform[6];
    [Tooltip("Отдельный баланс подземелья; базовые типы библиотеки не меняются.")]
    public DungeonMobTuning[] balance = Array.Empty<DungeonMobTuning>();
    public PvpSafeZone combatBounds, bossArena;
    public TextAsset navigation;
    public Texture2D minimap;
    public Vector2 mapMin, mapMax;
    void OnDrawGizmos() { Gizmos.color = Color.cyan; foreach (var t in entrance) if (t) { Gizmos.DrawWireSphere(t.position + Vector3.up, .6f); Gizmos.DrawRay(t.position, t.forward * 2); } }
}

[Serializable]
public sealed class DungeonMobTuning
{
    public MobArchetype type;
    /// <summary>
    /// Both values are at least 1.
    /// </summary>
    [Min(1)] public int health = 600, damage = 16;
}
