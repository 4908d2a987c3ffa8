/*
 * Turns a farm scene into a FarmDefinition: the ground collider's world bounds become the farm
 * rectangle, the arrival transform becomes the spawn point and facing, and the wagon road line
 * plus the child plot components become the road and the plots for sale. Definition pulls the road
 * through GetRoad and the grid through RoadGrid. The gizmos of the layout and of each plot call
 * the same two members, so the scene view shows exactly what Definition exports. ground and
 * arrival must be assigned before Definition runs; wagonRoad may be left empty.
 */
using System.Linq;
using Obvera.Dedicated;
using UnityEngine;

namespace Obvera
{
    public sealed class PersonalFarmLayout : MonoBehaviour
    {
        public string locationId = "personal_farm";
        public MeshCollider ground;
        public Transform arrival;
        public Terrain landscape;
        public Texture2D minimap;
        public FarmShopCatalog shop;
        public LineRenderer wagonRoad;
        [Range(0f, 1f), Tooltip("Остановка повозки вдоль основной дороги")] public float wagonStop = .56f;
        [Min(1), Tooltip("Дальность сдачи заказа")] public float wagonRange = 8f;
        [Tooltip("Перекрёсток дорожной сетки в локальной плоскости XZ")]
        public Vector2 roadGridOrigin;
        [Min(1)] public float gridPlotSize = 11.18034f;
        public FarmRoadGrid RoadGrid
        {
            get
            {
                // roadGridOrigin is stored in the layout's local XZ plane, so moving or rotating
                // the layout carries the grid origin along; only the resulting world X and Z are
                // kept.
                Vector3 origin = transform.TransformPoint(new Vector3(roadGridOrigin.x, 0, roadGridOrigin.y));
                return new FarmRoadGrid
                {
                    originX = origin.x, originZ = origin.z,
                    plotSize = gridPlotSize,
                    width = wagonRoad ? wagonRoad.widthMultiplier * wagonRoad.widthCurve.Evaluate(.5f) : 0
                };
            }
        }
        /// <summary>
        /// Returns the road as world XZ points and keeps only those inside the ground bounds.
        /// Points outside are dropped rather than clamped, so the result can be shorter than the
        /// line or empty. Definition and OnDrawGizmos call it only when wagonRoad is set.
        /// </summary>
        public FarmRoadPoint[] GetRoad()
        {
            var points = new Vector3[wagonRoad.positionCount];
            wagonRoad.GetPositions(points);
            Bounds bounds = ground.bounds;
            // Local-space line positions are converted through the road's own transform, not the
            // layout's.
            return points.Select(v => wagonRoad.useWorldSpace ? v : wagonRoad.transform.TransformPoint(v))
                .Where(v => v.x >= bounds.min.x && v.x <= bounds.max.x && v.z >= bounds.min.z && v.z <= bounds.max.z)
                .Select(v => new FarmRoadPoint { x = v.x, z = v.z }).ToArray();
        }
        public Bounds LandscapeBounds
        {
            get
            {
                Vector3 size = landscape.terrainData.size;
                // The terrain position is its minimum corner, so the center is that corner plus
                // half the size.
                return new Bounds(landscape.GetPosition() + size * .5f, size);
            }
        }
        /// <summary>
        /// height is the center Y of the ground bounds and spawnYaw is the arrival's world Y angle.
        /// Plots are sorted by number; duplicate numbers are kept as they are.
        /// </summary>
        public FarmDefinition Definition()
        {
            Bounds b = ground.bounds;
            Vector3 s = arrival.position;
            return new FarmDefinition
            {
                id = locationId,
                minX = b.min.x, maxX = b.max.x, minZ = b.min.z, maxZ = b.max.z,
                height = b.center.y,
                spawnX = s.x, spawnZ = s.z, spawnYaw = arrival.eulerAngles.y,
                wagonStop = wagonStop, wagonRange = wagonRange,
                roadGrid = RoadGrid,
                road = wagonRoad ? GetRoad() : System.Array.Empty<FarmRoadPoint>(),
                plots = GetComponentsInChildren<PersonalFarmPlot>().Select(p => p.Offer()).OrderBy(p => p.number).ToArray()
            };
        }
        void OnDrawGizmos()
        {
            if (ground)
            {
                Gizmos.color = Color.green;
                Gizmos.DrawWireCube(ground.bounds.center, ground.bounds.size);
            }
            if (ground && wagonRoad)
            {
                FarmRoadPoint[] route = GetRoad();
                // Only a clipped route with at least two points is sampled; the sphere sits at
                // ground-center height.
                if (route.Length > 1)
                {
                    FarmRoadPoint p = FarmWagonRoute.Sample(route, wagonStop);
                    Gizmos.color = new Color(.93f, .68f, .18f);
                    Gizmos.DrawWireSphere(new Vector3(p.x, ground.bounds.center.y, p.z), wagonRange);
                }
            }
            if (arrival)
            {
                Gizmos.color = Color.yellow;
                Gizmos.DrawWireSphere(arrival.position, .6f);
                Gizmos.DrawRay(arrival.position, arrival.forward * 2f);
            }
        }
    }

    /// <summary>
    /// One square plot for sale; Offer captures its world XZ position together with its number,
    /// level, price and size.
    /// </summary>
    [AddComponentMenu("Obvera/Участок личной фермы")]
    public sealed class PersonalFarmPlot : MonoBehaviour
    {
        public const float DefaultSize = 11.18034f;
        [Min(1)] public int number = 1;
        [Min(1)] public int requiredLevel = 1;
        [Min(1)] public int gold = 100;
        [Min(1), Tooltip("Сторона квадратного участка в метрах по осям карты")] public float size = DefaultSize;
        public FarmPlotOffer Offer() => new FarmPlotOffer
        {
            number = number, requiredLevel = requiredLevel, gold = gold,
            x = transform.position.x, z = transform.position.z,
            size = size
        };
        void OnDrawGizmosSelected()
        {
            FarmPlotOffer offer = Offer();
            Gizmos.color = new Color(.8f, 1f, .65f, .7f);
            float half = size * .5f;
            // Two lines at one third and two thirds of the size along X, e.g. size 9 at x = 0
            // gives x = -1.5 and x = 1.5.
            for (int i = 1; i < 3; i++)
            {
                float x = offer.x - half + size * i / 3f;
                Gizmos.DrawLine(new Vector3(x, transform.position.y, offer.z - half),
                    new Vector3(x, transform.position.y, offer.z + half));
            }
            float y = transform.position.y;
            Gizmos.DrawLine(new Vector3(offer.x - half, y, offer.z), new Vector3(offer.x + half, y, offer.z));
        }
        void OnDrawGizmos()
        {
            Gizmos.color = new Color(.36f, 1f, .2f, .85f);
            Gizmos.DrawWireCube(transform.position, new Vector3(size, .1f, size));
            PersonalFarmLayout layout = GetComponentInParent<PersonalFarmLayout>();
            if (!layout || !layout.wagonRoad) return;
            Gizmos.color = new Color(.93f, .73f, .39f, .48f);
            // Outlines the road cells the parent layout's grid reports around this plot; skipped
            // when there is no layout or road.
            foreach (FarmRoadCell cell in layout.RoadGrid.Around(Offer()))
                Gizmos.DrawWireCube(new Vector3(cell.x, transform.position.y, cell.z), new Vector3(cell.sizeX, .1f, cell.sizeZ));
        }
    }
}
