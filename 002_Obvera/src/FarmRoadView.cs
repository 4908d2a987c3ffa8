/*
 * Builds one mesh of road quads and feeds a shader, through extra UV channels, each quad's
 * pattern, style and surface plus the surfaces of its four neighbours. Initialize must run first:
 * it creates the child object, mesh and material and reads the road grid. SetLayout rebuilds the
 * sets of built cells, their finishes and the still-buyable cells, recomputes junctions and
 * redraws. Preview switches edit mode, the hovered cell and its preview surface, redrawing only on
 * change. Redraw emits a quad per built cell, one per buyable cell while editing, and a strip for
 * each junction reaching past its cell's edge.
 */
using System;
using System.Collections.Generic;
using Obvera.Dedicated;
using UnityEngine;
using UnityEngine.Rendering;

namespace Obvera
{
	public sealed class FarmRoadView : MonoBehaviour
	{
		public FarmRoadCell[] BuiltCells { get; private set; } = Array.Empty<FarmRoadCell>();
		public bool HasSpace => available.Count > 0;
		public FarmRoadJunction[] Junctions { get; private set; } = Array.Empty<FarmRoadJunction>();
		public bool Available(string id) => available.ContainsKey(id);
		/// <summary>
		/// Indexes surfaceTextures by enum value, so the order of that array in Initialize must
		/// follow the FarmRoadSurface values.
		/// </summary>
		public Texture2D Icon(FarmRoadSurface surface) => surfaceTextures[(int)surface];

		/// <summary>
		/// Cells with no stored finish count as Sand, the wagon road; SetLayout stores only Dirt through City.
		/// </summary>
		private FarmRoadSurface SurfaceAt(string id) => finishes.TryGetValue(id, out FarmRoadSurface surface) ? surface : FarmRoadSurface.Sand;
		public Color MinimapColor(string id) => SurfaceAt(id) switch
		{
			FarmRoadSurface.Dirt => new Color(.57f, .36f, .2f),
			FarmRoadSurface.Stone => new Color(.59f, .57f, .47f),
			FarmRoadSurface.City => new Color(.68f, .65f, .59f),
			_ => new Color(.72f, .55f, .34f),
		};

		/// <summary>
		/// Buyable cells bordering offered plots, keyed by cell id; a cell bordering several plots
		/// is stored once.
		/// </summary>
		private readonly Dictionary<string, FarmRoadCell> available = new Dictionary<string, FarmRoadCell>();
		private readonly HashSet<string> built = new HashSet<string>();
		private readonly Dictionary<string, FarmRoadSurface> finishes = new Dictionary<string, FarmRoadSurface>();
		private FarmRoadGrid grid;
		private FarmDefinition map;
		private Mesh mesh;
		private Material material;
		private string hover;
		private bool editing;
		private FarmRoadSurface previewSurface;
		private Texture2D[] surfaceTextures;

		public void Initialize(PersonalFarmLayout layout)
		{
			map = layout.Definition();
			grid = map.roadGrid;
			GameObject roadObject = new GameObject("Дороги фермы");
			roadObject.transform.SetParent(transform, false);
			MeshFilter meshFilter = roadObject.AddComponent<MeshFilter>();
			MeshRenderer renderer = roadObject.AddComponent<MeshRenderer>();
			// 32-bit indices let the mesh pass 65535 vertices, that is more than 16383 quads at
			// four vertices each.
			mesh = new Mesh { name = "Дорожные клетки", indexFormat = IndexFormat.UInt32 };
			meshFilter.sharedMesh = mesh;
			material = new Material(Resources.Load<Shader>("FarmRoadCells"));
			surfaceTextures = new[]
			{
				layout.wagonRoad.sharedMaterial.mainTexture as Texture2D,
				layout.shop.dirtRoad,
				layout.shop.stoneRoad,
				layout.shop.cityRoad,
			};
			material.mainTexture = surfaceTextures[0];
			material.SetTexture("_DirtMap", surfaceTextures[1]);
			material.SetTexture("_StoneMap", surfaceTextures[2]);
			material.SetTexture("_CityMap", surfaceTextures[3]);
			material.SetFloat("_Repeat", layout.wagonRoad.sharedMaterial.mainTextureScale.x);
			// For example, plotSize 8 and width 2 give 2.
			material.SetFloat("_StraightAspect", grid.plotSize / (2f * grid.width));
			renderer.sharedMaterial = material;
			renderer.shadowCastingMode = ShadowCastingMode.Off;
		}

		public void SetLayout(string[] purchased, FarmRoadFinish[] roadFinishes, FarmPlotOffer[] plots)
		{
			built.Clear();
			List<FarmRoadCell> cells = new List<FarmRoadCell>();
			// Indices writes col and row through out; ids it rejects are skipped, and built.Add
			// returning false drops duplicates.
			int col = 0, row = 0;
			foreach (string id in purchased)
			{
				if (FarmRoadCell.Indices(id, out col, out row) && built.Add(id))
				{
					cells.Add(grid.Cell(col, row));
				}
			}
			finishes.Clear();
			if (roadFinishes != null)
			{
				foreach (FarmRoadFinish finish in roadFinishes)
				{
					// Finishes for unbought cells or out-of-range surfaces are ignored; a later
					// finish for the same cell overwrites an earlier one.
					if (finish.cellId != null && built.Contains(finish.cellId) && finish.surface >= FarmRoadSurface.Dirt && finish.surface <= FarmRoadSurface.City)
					{
						finishes[finish.cellId] = finish.surface;
					}
				}
			}
			BuiltCells = cells.ToArray();
			Junctions = FarmRoadJunctions.Find(map, BuiltCells);
			available.Clear();
			foreach (FarmPlotOffer plot in plots)
			{
				foreach (FarmRoadCell cell in grid.Around(plot))
				{
					if (!built.Contains(cell.Id))
					{
						available[cell.Id] = cell;
					}
				}
			}
			// A hovered cell that is no longer buyable is dropped, so Redraw never previews a
			// bought or vanished cell.
			if (hover != null && !Available(hover))
			{
				hover = null;
			}
			Redraw();
		}

		public void Preview(bool enabled, string cell = null, FarmRoadSurface surface = FarmRoadSurface.Sand)
		{
			// Skips the mesh rebuild when called again with unchanged state.
			if (editing == enabled && hover == cell && previewSurface == surface)
			{
				return;
			}
			editing = enabled;
			hover = cell;
			previewSurface = surface;
			Redraw();
		}

		/// <summary>
		/// Returns the neighbour's surface as an int, or -1 for an empty tile; while editing, the
		/// hovered tile counts with the preview surface so neighbours join to it.
		/// </summary>
		private int NeighborSurface(int col, int row)
		{
			string id = FarmRoadCell.Key(col, row);
			if (editing && hover == id)
			{
				return (int)previewSurface;
			}
			return built.Contains(id) ? (int)SurfaceAt(id) : -1;
		}

		private void Redraw()
		{
			List<Vector3> vertices = new List<Vector3>();
			List<Vector2> uv = new List<Vector2>();
			List<Vector4> styles = new List<Vector4>();
			List<int> indices = new List<int>();
			List<Vector4> surfaces = new List<Vector4>();
			FarmRoadJunction[] exitsSource = Junctions;

			// The junctions are recomputed with the hovered cell added, showing the exits it would
			// open; the Junctions property stays unchanged.
			if (editing && hover != null && available.TryGetValue(hover, out FarmRoadCell preview))
			{
				List<FarmRoadCell> cellsWithPreview = new List<FarmRoadCell>(BuiltCells);
				cellsWithPreview.Add(preview);
				exitsSource = FarmRoadJunctions.Find(map, cellsWithPreview);
			}

			Dictionary<string, int> exits = new Dictionary<string, int>();
			// Style 0 is a built cell, 1 the hovered preview, 2 any other buyable cell.
			void Quad(FarmRoadCell cell, int style)
			{
				float extentX = cell.sizeX * 0.5f;
				float extentZ = cell.sizeZ * 0.5f;
				int first = vertices.Count;
				int north = NeighborSurface(cell.col, cell.row + 1);
				int east = NeighborSurface(cell.col + 1, cell.row);
				int south = NeighborSurface(cell.col, cell.row - 1);
				int west = NeighborSurface(cell.col - 1, cell.row);
				int active = (int)(style == 1 ? previewSurface : SurfaceAt(cell.Id));
				// Row not a multiple of 3 gives 2, else column not a multiple of 3 gives 1, else
				// 0: col 4, row 3 gives 1; col 3, row 3 gives 0; row 5 gives 2.
				int pattern = cell.row % 3 != 0 ? 2 : cell.col % 3 != 0 ? 1 : 0;
				// Exit bits are 1 north, 2 east, 4 south, 8 west; an empty side with an exit takes
				// the cell's own surface so the road runs on to the map edge.
				if (exits.TryGetValue(cell.Id, out int exit))
				{
					if ((exit & 1) != 0 && north < 0)
					{
						north = active;
					}
					if ((exit & 2) != 0 && east < 0)
					{
						east = active;
					}
					if ((exit & 4) != 0 && south < 0)
					{
						south = active;
					}
					if ((exit & 8) != 0 && west < 0)
					{
						west = active;
					}
					// Pattern 1 with a north or south exit (mask 5), or pattern 2 with an east or
					// west exit (mask 10), falls back to 0.
					if ((pattern == 1 && (exit & 5) != 0) || (pattern == 2 && (exit & 10) != 0))
					{
						pattern = 0;
					}
				}
				Vector4 surface = new Vector4(north, east, south, west);
				// Corners go (-1,-1), (-1,1), (1,1), (1,-1) and form triangles 0-1-2 and 0-2-3.
				for (int i = 0; i < 4; i++)
				{
					float u = i >= 2 ? 1 : -1;
					float v = i == 1 || i == 2 ? 1 : -1;
					vertices.Add(new Vector3(cell.x + u * extentX, 0.075f, cell.z + v * extentZ));
					uv.Add(new Vector2(u, v));
					styles.Add(new Vector4(pattern, 0, style, active));
					surfaces.Add(surface);
				}
				indices.Add(first);
				indices.Add(first + 1);
				indices.Add(first + 2);
				indices.Add(first);
				indices.Add(first + 2);
				indices.Add(first + 3);
			}

			// Filled before any Quad call, because Quad reads it; a later junction for the same
			// cell adds its side.
			foreach (FarmRoadJunction exit in exitsSource)
			{
				exits.TryGetValue(exit.cell.Id, out int sides);
				exits[exit.cell.Id] = sides | exit.side;
			}
			foreach (FarmRoadCell cell in BuiltCells)
			{
				Quad(cell, 0);
			}
			if (editing)
			{
				foreach (KeyValuePair<string, FarmRoadCell> cell in available)
				{
					Quad(cell.Value, cell.Key == hover ? 1 : 2);
				}
			}
			foreach (FarmRoadJunction junction in exitsSource)
			{
				Vector2 direction = new Vector2(junction.x - junction.cell.x, junction.z - junction.cell.z).normalized;
				bool horizontal = (junction.side & 5) != 0;
				float half = 0.5f * (horizontal ? junction.cell.sizeZ : junction.cell.sizeX);
				// Junctions within the cell's own half-extent are already covered by its quad.
				if (junction.distance <= half)
				{
					continue;
				}
				Vector2 cell = new Vector2(junction.cell.x, junction.cell.z);
				Vector2 tangent = (horizontal ? Vector2.right : Vector2.up) * (grid.width * 0.5f);
				bool previewed = junction.cell.Id == hover;
				FarmRoadSurface surface = previewed ? previewSurface : SurfaceAt(junction.cell.Id);
				int first = vertices.Count;
				for (int i = 0; i < 4; i++)
				{
					float u = i < 2 ? -1 : 1;
					// The inner end sits 0.015 inside the cell, and at height 0.076 the strip lies
					// just above the 0.075 cell quad where they overlap.
					float distance = i == 1 || i == 2 ? junction.distance : half - 0.015f;
					Vector2 point = cell + direction * distance + tangent * u;
					vertices.Add(new Vector3(point.x, 0.076f, point.y));
					// The second coordinate is the world position along the strip, so its texture
					// follows world space.
					uv.Add(new Vector2(u, horizontal ? point.y : point.x));
					styles.Add(new Vector4(3, 0, previewed ? 1 : 0, (int)surface));
					// The first channel holds the distance left to the junction point, which is 0
					// at the outer end.
					surfaces.Add(new Vector4(junction.distance - distance, -1, -1, -1));
				}
				indices.Add(first);
				indices.Add(first + 1);
				indices.Add(first + 2);
				indices.Add(first);
				indices.Add(first + 2);
				indices.Add(first + 3);
			}
			// Clearing first keeps the old triangle indices from pointing past the new vertex
			// list.
			mesh.Clear();
			mesh.SetVertices(vertices);
			mesh.SetUVs(0, uv);
			mesh.SetUVs(1, styles);
			mesh.SetUVs(2, surfaces);
			mesh.SetTriangles(indices, 0);
		}

		/// <summary>
		/// Only the mesh and material made in Initialize are destroyed; the textures come from the
		/// layout.
		/// </summary>
		private void OnDestroy()
		{
			if (mesh)
			{
				Destroy(mesh);
			}
			if (material)
			{
				Destroy(material);
			}
		}
	}
}
