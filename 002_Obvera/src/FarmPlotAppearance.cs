/*
 * Keeps the terrain's trees, ground material and a minimap forest layer in step with which farm
 * plots and roads are bought, and with what the player is selecting or placing. PrepareForest runs
 * once to record each tree's world root and the plot cell that owns it. SetOwned then removes
 * trees on bought plots, roads and junctions and repaints the minimap from the survivors. Show,
 * ShowPlacementPlots and HoverPlacement swap in a copied TerrainData and the selectedGround
 * material and feed it shader properties. Clear and ClearPlacement put the standing trees and the
 * original material back.
 */
using System;
using System.Collections.Generic;
using Obvera.Dedicated;
using UnityEngine;

namespace Obvera
{
    /// <summary>
    /// Hides a chosen plot's trees behind selected variants and paints its ground, builds a
    /// per-cell placement mask for the terrain shader, and draws surviving trees into
    /// ForestMinimap.
    /// </summary>
    [RequireComponent(typeof(PersonalFarmLayout))]
    public sealed class FarmPlotAppearance : MonoBehaviour
    {
        /// <summary>
        /// Pairs a terrain tree prefab with the prefab drawn in its place while its plot is
        /// selected.
        /// </summary>
        [Serializable]
        public struct TreeVariant
        {
            public GameObject tree;
            public GameObject selectedTree;
        }

        public Material selectedGround;
        public TreeVariant[] treeVariants;

        Terrain terrain;
        /// <summary>
        /// The scene's own terrain data, which is never edited; every change goes to preview, a
        /// copy made on first need.
        /// </summary>
        TerrainData original;
        TerrainData preview;
        Material originalMaterial;
        MaterialPropertyBlock originalProperties;
        MaterialPropertyBlock selectedProperties;
        Texture2D placementPlots;
        bool placementVisible;
        Vector4 placementCell;
        /// <summary>
        /// Maps each original tree prototype index to the index drawn when its plot is selected.
        /// Prototypes with no selected variant map to themselves.
        /// </summary>
        int[] selectedPrototype;
        FarmRoadGrid grid;
        readonly HashSet<Vector2Int> purchasedPlots = new HashSet<Vector2Int>();
        readonly HashSet<Vector2Int> purchasedRoads = new HashSet<Vector2Int>();
        Bounds playable;
        /// <summary>
        /// roots and owners run parallel to allTrees, and standingOwners runs parallel to
        /// standingTrees.
        /// </summary>
        TreeInstance[] allTrees;
        TreeInstance[] standingTrees;
        Vector2[] roots;
        Vector2Int[] owners;
        Vector2Int[] standingOwners;
        bool receivedLayout;
        /// <summary>
        /// A reused pixel buffer for ForestMinimap. Each SetOwned call clears it and repaints it in
        /// full.
        /// </summary>
        Color32[] forestPixels;

        public Texture2D ForestMinimap { get; private set; }

        /// <summary>
        /// Needs a PersonalFarmLayout on the same object. Later calls rely on the arrays sized
        /// here.
        /// </summary>
        void PrepareForest()
        {
            PersonalFarmLayout layout = GetComponent<PersonalFarmLayout>();
            terrain = layout.landscape;
            original = terrain.terrainData;
            grid = layout.RoadGrid;
            playable = layout.ground.bounds;
            allTrees = original.treeInstances;
            roots = new Vector2[allTrees.Length];
            owners = new Vector2Int[allTrees.Length];

            var authored = new HashSet<Vector2Int>();
            foreach (PersonalFarmPlot plot in GetComponentsInChildren<PersonalFarmPlot>())
                authored.Add(GridPosition(plot.transform.position.x, plot.transform.position.z));

            Vector3 origin = terrain.GetPosition();
            for (int i = 0; i < allTrees.Length; i++)
            {
                Vector3 position = origin + Vector3.Scale(allTrees[i].position, original.size);
                roots[i] = new Vector2(position.x, position.z);
                owners[i] = NearestPlot(roots[i], authored);
            }

            ForestMinimap = new Texture2D(layout.minimap.width, layout.minimap.height, TextureFormat.RGBA32, false)
            {
                name = "Лес личной фермы", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            forestPixels = new Color32[ForestMinimap.width * ForestMinimap.height];
        }

        /// <summary>
        /// Floors world coordinates into grid cells. With originX 0 and Pitch 10, x = 25 gives
        /// column 2 and x = -3 gives column -1.
        /// </summary>
        Vector2Int GridPosition(float x, float z) => new Vector2Int(
            Mathf.FloorToInt((x - grid.originX) / grid.Pitch), Mathf.FloorToInt((z - grid.originZ) / grid.Pitch));

        /// <summary>
        /// A tree inside an authored plot's cell belongs to that plot. Otherwise the closest
        /// authored plot centre in the surrounding 3×3 cells wins, if it lies within half a plot
        /// plus the road width on both axes. If none qualifies, the tree keeps its own cell.
        /// </summary>
        Vector2Int NearestPlot(Vector2 root, HashSet<Vector2Int> authored)
        {
            Vector2Int cell = GridPosition(root.x, root.y);
            if (authored.Contains(cell)) return cell;
            float reach = grid.plotSize * 0.5f + grid.width;
            float best = float.PositiveInfinity;
            Vector2Int nearest = cell;
            for (int row = cell.y - 1; row <= cell.y + 1; row++)
                for (int column = cell.x - 1; column <= cell.x + 1; column++)
                {
                    var candidate = new Vector2Int(column, row);
                    if (!authored.Contains(candidate)) continue;
                    float dx = root.x - (grid.originX + (column + 0.5f) * grid.Pitch);
                    float dz = root.y - (grid.originZ + (row + 0.5f) * grid.Pitch);
                    if (Mathf.Abs(dx) > reach || Mathf.Abs(dz) > reach) continue;
                    float distance = dx * dx + dz * dz;
                    if (distance >= best) continue;
                    best = distance;
                    nearest = candidate;
                }
            return nearest;
        }

        void PrepareMaterials()
        {
            // This runs once; selectedProperties is non-null after the first call.
            if (selectedProperties != null) return;
            originalMaterial = terrain.materialTemplate;
            originalProperties = new MaterialPropertyBlock();
            selectedProperties = new MaterialPropertyBlock();
            terrain.GetSplatMaterialPropertyBlock(originalProperties);
            terrain.GetSplatMaterialPropertyBlock(selectedProperties);
        }

        /// <summary>
        /// The copy starts with the original prototypes. Each prototype that has a selected variant
        /// gets one more prototype appended, so the existing tree indices stay valid.
        /// </summary>
        void PrepareTerrain()
        {
            PrepareMaterials();
            if (preview) return;
            preview = Instantiate(original);

            TreePrototype[] prototypes = original.treePrototypes;
            selectedPrototype = new int[prototypes.Length];
            var updated = new List<TreePrototype>(prototypes);
            for (int i = 0; i < prototypes.Length; i++)
            {
                TreeVariant pair = Array.Find(treeVariants, variant => variant.tree == prototypes[i].prefab);
                selectedPrototype[i] = i;
                if (!pair.selectedTree) continue;
                selectedPrototype[i] = updated.Count;
                updated.Add(new TreePrototype(prototypes[i]) { prefab = pair.selectedTree });
            }
            preview.treePrototypes = updated.ToArray();
        }

        public void SetOwned(FarmPlotOffer[] plots, FarmRoadCell[] roads, FarmRoadJunction[] junctions)
        {
            if (allTrees == null) PrepareForest();
            // A repeat of the same plot and road sets returns early and skips the full tree pass.
            // Only plots and roads are compared.
            if (receivedLayout && purchasedPlots.Count == plots.Length && purchasedRoads.Count == roads.Length &&
                Array.TrueForAll(plots, p => purchasedPlots.Contains(GridPosition(p.x, p.z))) &&
                Array.TrueForAll(roads, r => purchasedRoads.Contains(new Vector2Int(r.col, r.row)))) return;
            receivedLayout = true;
            purchasedPlots.Clear();
            purchasedRoads.Clear();
            foreach (FarmPlotOffer plot in plots)
                purchasedPlots.Add(GridPosition(plot.x, plot.z));
            foreach (FarmRoadCell road in roads)
                purchasedRoads.Add(new Vector2Int(road.col, road.row));
            var standing = new List<TreeInstance>(allTrees.Length);
            var owner = new List<Vector2Int>(allTrees.Length);
            Array.Clear(forestPixels, 0, forestPixels.Length);
            for (int i = 0; i < allTrees.Length; i++)
            {
                // Trees owned by a bought plot are dropped first. Then trees whose root falls in a
                // bought road cell or junction are dropped too.
                if (purchasedPlots.Contains(owners[i])) continue;
                Vector2 root = roots[i];
                bool occupied = false;
                foreach (FarmRoadCell cell in roads)
                    if (cell.Contains(root.x, root.y))
                    {
                        occupied = true;
                        break;
                    }
                if (!occupied)
                    foreach (FarmRoadJunction junction in junctions)
                        if (junction.Covers(root.x, root.y, grid.width))
                        {
                            occupied = true;
                            break;
                        }
                if (occupied) continue;

                standing.Add(allTrees[i]);
                owner.Add(owners[i]);
                MarkMinimap(root, allTrees[i].widthScale);
            }
            ForestMinimap.SetPixels32(forestPixels);
            ForestMinimap.Apply(false);
            standingTrees = standing.ToArray();
            standingOwners = owner.ToArray();
            // The copied terrain is only created once at least one tree has been removed. Clear
            // then applies either preview with standingTrees or the untouched original.
            if (standingTrees.Length != allTrees.Length) PrepareTerrain();
            Clear();
        }

        /// <summary>
        /// Maps a tree root from the playable bounds into minimap pixels and paints a soft disc
        /// there. A pixel gets alpha clamp01(radius - distance) × 165. With radius 3, a pixel 2.5
        /// away gets 82. Overlapping trees keep the higher alpha rather than adding up. The radius
        /// grows with the tree's widthScale and is at least one pixel.
        /// </summary>
        void MarkMinimap(Vector2 root, float scale)
        {
            int width = ForestMinimap.width, height = ForestMinimap.height;
            float x = (root.x - playable.min.x) * width / playable.size.x;
            float z = (root.y - playable.min.z) * height / playable.size.z;
            float radius = Mathf.Max(1f, 1.45f * scale * width / playable.size.x);
            int left = Mathf.Max(0, Mathf.FloorToInt(x - radius));
            int right = Mathf.Min(width - 1, Mathf.CeilToInt(x + radius));
            int bottom = Mathf.Max(0, Mathf.FloorToInt(z - radius));
            int top = Mathf.Min(height - 1, Mathf.CeilToInt(z + radius));
            for (int iz = bottom; iz <= top; iz++)
                for (int ix = left; ix <= right; ix++)
                {
                    float dx = ix + 0.5f - x, dz = iz + 0.5f - z;
                    byte alpha = (byte)(Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dz * dz)) * 165f);
                    int pixel = iz * width + ix;
                    if (alpha <= forestPixels[pixel].a) continue;
                    forestPixels[pixel] = new Color32(16, 54, 23, alpha);
                }
        }

        public void Show(FarmPlotOffer plot)
        {
            // If no layout has arrived yet, this runs with empty arrays so the tree arrays exist
            // and nothing is removed.
            if (!receivedLayout) SetOwned(Array.Empty<FarmPlotOffer>(), Array.Empty<FarmRoadCell>(), Array.Empty<FarmRoadJunction>());
            PrepareTerrain();
            // Works on a clone so standingTrees keeps the unselected prototypes for Clear.
            TreeInstance[] instances = (TreeInstance[])standingTrees.Clone();
            Vector2Int cell = GridPosition(plot.x, plot.z);
            for (int i = 0; i < instances.Length; i++)
                if (standingOwners[i] == cell)
                    instances[i].prototypeIndex = selectedPrototype[instances[i].prototypeIndex];
            preview.SetTreeInstances(instances, false);

            terrain.terrainData = preview;
            terrain.materialTemplate = selectedGround;
            // Passes the selected plot's centre and half size.
            selectedProperties.SetVector("_FarmSelection",
                new Vector4(plot.x, plot.z, plot.size * 0.5f, 0f));
            terrain.SetSplatMaterialPropertyBlock(selectedProperties);
        }

        public void ShowPlacementPlots(FarmPlotOffer[] plots, FarmBuilding[] buildings, bool field)
        {
            if (plots.Length == 0)
            {
                ClearPlacement();
                return;
            }
            PrepareMaterials();

            // Finds the bounding box of the offered plot cells. The mask texture holds one pixel
            // per cell of that box.
            Vector2Int minimum = GridPosition(plots[0].x, plots[0].z), maximum = minimum;
            foreach (FarmPlotOffer plot in plots)
            {
                Vector2Int cell = GridPosition(plot.x, plot.z);
                minimum = Vector2Int.Min(minimum, cell);
                maximum = Vector2Int.Max(maximum, cell);
            }
            int width = maximum.x - minimum.x + 1, height = maximum.y - minimum.y + 1;
            // The texture is only recreated when the box size changes; otherwise it is
            // overwritten.
            if (!placementPlots || placementPlots.width != width || placementPlots.height != height)
            {
                if (placementPlots) Destroy(placementPlots);
                placementPlots = new Texture2D(width, height, TextureFormat.RGBA32, false, true)
                {
                    name = "Места для строительства", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
                };
            }

            // Cells in the box with no offer stay at zero, so no slot there is marked available.
            var pixels = new Color32[width * height];
            foreach (FarmPlotOffer plot in plots)
            {
                // The red channel is a bitmask of free slots, with six for fields and one for a
                // building. If field slots 0 and 2 are free, the mask is 5.
                int mask = 0, count = field ? FarmPlotOffer.FieldCapacity : 1;
                for (int slot = 0; slot < count; slot++)
                    if (plot.Available(buildings, field, slot))
                        mask |= 1 << slot;
                Vector2Int cell = GridPosition(plot.x, plot.z) - minimum;
                pixels[cell.y * width + cell.x] = new Color32((byte)mask, 0, 0, 255);
            }
            placementPlots.SetPixels32(pixels);
            placementPlots.Apply(false);

            selectedProperties.SetTexture("_FarmPlacementPlots", placementPlots);
            selectedProperties.SetVector("_FarmPlacementGrid",
                new Vector4(grid.originX, grid.originZ, grid.Pitch, grid.plotSize));
            selectedProperties.SetVector("_FarmPlacementMask",
                new Vector4(minimum.x, minimum.y, 1f / width, 1f / height));
            // Mode 1 marks building placement, 2 marks field placement, and ClearPlacement resets
            // it to 0.
            selectedProperties.SetFloat("_FarmPlacementMode", field ? 2f : 1f);
            placementVisible = true;
            terrain.materialTemplate = selectedGround;
            terrain.SetSplatMaterialPropertyBlock(selectedProperties);
        }

        /// <summary>
        /// Passes a slot's centre and half extents. A field slot is a third of the plot on x and
        /// half on z, which gives the six slots counted above. With size 12, a field slot's half
        /// extents are 2 by 3.
        /// </summary>
        public void HoverPlacement(FarmPlotOffer plot, bool field, int slot)
        {
            if (!placementVisible) return;
            float half = plot.size * 0.5f;
            var cell = new Vector4(
                plot.PlacedX(field, slot), plot.PlacedZ(field, slot),
                field ? half / FarmPlotOffer.Columns : half, field ? half / FarmPlotOffer.Rows : half);
            SetPlacementCell(cell);
        }

        public void ClearPlacementHover()
        {
            SetPlacementCell(Vector4.zero);
        }

        void SetPlacementCell(Vector4 cell)
        {
            // Skips uploading the property block again when the hovered cell hasn't changed. A
            // zero vector means nothing is hovered.
            if (!placementVisible || placementCell == cell) return;
            placementCell = cell;
            selectedProperties.SetVector("_FarmPlacementCell", cell);
            terrain.SetSplatMaterialPropertyBlock(selectedProperties);
        }

        public void ClearPlacement()
        {
            if (!placementVisible) return;
            ClearPlacementHover();
            placementVisible = false;
            selectedProperties.SetFloat("_FarmPlacementMode", 0f);
            terrain.materialTemplate = originalMaterial;
            terrain.SetSplatMaterialPropertyBlock(originalProperties);
        }

        /// <summary>
        /// Always ends placement display first. The return guard leaves the terrain alone until
        /// preview exists.
        /// </summary>
        public void Clear()
        {
            ClearPlacement();
            if (!preview || !terrain) return;
            // If trees were removed, preview is reloaded with standingTrees, which also undoes any
            // selected variants Show applied.
            bool thinned = standingTrees.Length != allTrees.Length;
            if (thinned) preview.SetTreeInstances(standingTrees, false);
            terrain.terrainData = thinned ? preview : original;
            terrain.materialTemplate = originalMaterial;
            terrain.SetSplatMaterialPropertyBlock(originalProperties);
            selectedProperties.SetVector("_FarmSelection", Vector4.zero);
        }

        /// <summary>
        /// Destroys only the objects made here at runtime. The original terrain data is left alone.
        /// </summary>
        void OnDestroy()
        {
            if (preview) Destroy(preview);
            if (ForestMinimap) Destroy(ForestMinimap);
            if (placementPlots) Destroy(placementPlots);
        }
    }
}
