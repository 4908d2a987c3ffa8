/*
 * Marks an authored mini-game area. Definition turns it into a MiniRegion with its id, kind,
 * order, per-round extra, ground-plane centre and size. size.x is the width and size.y the extent
 * along z.
 */
using Obvera.Dedicated;
using UnityEngine;

namespace Obvera
{
    /// <summary>Трансформ авторской области мини-игры.</summary>
    public sealed class MiniGameRegion : MonoBehaviour
    {
        public string regionId;
        public string kind;
        public int order;
        public int extraPerRound;
        public Vector2 size = Vector2.one;

        public MiniRegion Definition() => new MiniRegion
        {
            id = regionId,
            kind = kind,
            order = order,
            extra = extraPerRound,
            x = transform.position.x,
            z = transform.position.z,
            width = size.x,
            height = size.y
        };

        void OnDrawGizmosSelected()
        {
            // Ice draws cyan, both wander kinds red, drops yellow and every other kind green.
            Gizmos.color = kind == "ice" ? Color.cyan :
                kind == "wander" || kind == "wander_center" ? Color.red :
                kind == "drops" ? Color.yellow :
                Color.green;
            Gizmos.DrawWireCube(transform.position, new Vector3(size.x, 0.3f, size.y));
        }
    }
}
