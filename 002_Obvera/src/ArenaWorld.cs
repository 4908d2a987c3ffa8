/*
 * Scene components for a PvP arena and for looping building animations. ArenaLayout holds the
 * combat bounds, navigation data, a minimap with its world rectangle and six spawn slots per team,
 * and draws each slot as a gizmo. BuildingAnimation starts one looped clip on every child
 * Animation when the scene starts.
 */
using UnityEngine;

namespace Obvera;

[AddComponentMenu("Obvera/PvP/Арена — границы и команды")]
public sealed class ArenaLayout : MonoBehaviour
{
    public PvpSafeZone combatBounds;
    public TextAsset navigation;
    public Texture2D minimap;
    public Vector2 mapMin, mapMax;
    public Transform[] teamA = new Transform[6], teamB = new Transform[6];
    [Tooltip("Ширина мягкого перехода к чёрному туману у границы арены.")]
    [Min(.1f)] public float boundaryFogWidth = 1.5f;
    void OnDrawGizmos()
    {
        // Pass 0 walks teamA in blue and pass 1 walks teamB in red; empty slots are skipped.
        for (var a = 0; a < 2; a++) foreach (var t in a == 0 ? teamA : teamB)
            if (t) { Gizmos.color = a == 0 ? Color.blue : Color.red; Gizmos.DrawWireSphere(t.position + Vector3.up, .6f); Gizmos.DrawRay(t.position, t.forward * 2); }
    }
}

[AddComponentMenu("Obvera/Анимация здания")]
public sealed class BuildingAnimation : MonoBehaviour
{
    public string loop = "Stand";

    void Start()
    {
        foreach (var animation in GetComponentsInChildren<Animation>())
        {
            // Children that have no state with the loop name are left as they are.
            if (animation[loop] == null) continue;
            animation.enabled = true;
            animation.playAutomatically = true;
            animation.clip = animation[loop].clip;
            animation[loop].wrapMode = WrapMode.Loop;
            animation.Play(loop);
        }
    }
}
