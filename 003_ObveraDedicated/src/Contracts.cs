/*
 * Serializable data contracts shared by the game server and clients: dungeon progress, settings
 * and live views, farm layout, economy and activity, and hero classes and skills. Most types only
 * hold fields with defaults, and the logic sits in the farm helpers. FarmDefinition ties the farm
 * together: its plots must snap to the FarmRoadGrid, FarmWagonRoute samples its road polyline, and
 * FarmRoadJunctions.Find links road cells to that polyline. FarmPlotOffer and FarmPlant turn slot
 * numbers into world positions. Road cells use three indices per grid pitch, one road strip and
 * two half-plot cells, so Cell, Around, Indices and Find all depend on index % 3.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Obvera.Dedicated
{
	[Serializable]
	public sealed class DungeonProgress
	{
		/// <summary>
		/// Starts at 1, and rewards starts as an empty array rather than null, so a fresh record
		/// can be enumerated at once.
		/// </summary>
		public int version = 1;
		public StoredPveReward[] rewards = Array.Empty<StoredPveReward>();
		public DungeonRecovery recovery;
		public string lastCompletedRun;
		public bool dungeonDeath;
	}

	[Serializable]
	public sealed class DungeonRecovery
	{
		public string runId;
		public double x;
		public double z;
		public double yaw;
	}

	[Serializable]
	public sealed class StoredPveReward
	{
		public string id;
		public string itemId;
		public string source;
		public string name;
		public double earnedAt;
	}

	[Serializable]
	public sealed class DungeonSpawn
	{
		public string id;
		public string type;
		public string pack;
		public double x, z;
		public double yaw;
		public bool required;
	}

	[Serializable]
	public sealed class DungeonDefinition
	{
		/// <summary>
		/// Every default here describes one complete dungeon. The zone, entrance and spawn fields
		/// stay null or empty until data fills them in.
		/// </summary>
		public string id = "den_of_the_lost";
		public string name = "Логово заблудших";
		public int minLevel = 2;
		public int capacity = 6;
		public int rewardExperience = 200;
		public int rewardGold = 300;
		public double readySeconds = 30;
		public double reconnectSeconds = 120;
		public double respawnSeconds = 8;
		public double exitSeconds = 5;
		public double emptySeconds = 300;
		public double resultSeconds = 300;
		public double dropMultiplier = 1.5;
		public double itemChance = 0.10;
		public double cleaveWarning = 1.5;
		public double poolWarning = 2;
		public double poolLifetime = 8;
		public double poolRadius = 3;
		public double cleaveRadius = 5;
		public double cleaveInterval = 10;
		public double poolInterval = 12;
		public int maxPools = 2;
		public int cleaveDamage = 48;
		public int poolDamage = 16;
		public string[] rewardItems = { "lost_soul_pendant", "grave_guard_ring", "stitched_flesh_amulet" };
		public PvpZoneDefinition bounds;
		public PvpZoneDefinition bossArena;
		public PvpPoint[] entrance = Array.Empty<PvpPoint>();
		public DungeonSpawn[] spawns = Array.Empty<DungeonSpawn>();
	}

	[Serializable]
	public sealed class DungeonMemberView
	{
		public string id, name, role;
		public bool accepted, connected, leader, participated;
		public int health, maxHealth;
	}

	[Serializable]
	public class DungeonHazardView
	{
		public const double CleaveHalfAngle = 60;
		public string id, source, kind;
		public double x, z, yaw, radius;
		public double startsAt, activatesAt, expiresAt;
	}

	[Serializable]
	public sealed class DungeonView
	{
		public string phase = "idle";
		public string role, queueId, runId, map, leaderId, message, voteTarget, questTitle;
		public bool accepted, leader, eligible, direct, backfill, questComplete, voted;
		/// <summary>
		/// required starts at 6, and the other counters start at zero until the server fills the
		/// view.
		/// </summary>
		public int found, killed, total, requiredRemaining, required = 6;
		public int rewardCount, rewardPage;
		public double now, deadline, searchStarted, exitAt, voteUntil;
		public DungeonMemberView[] members = Array.Empty<DungeonMemberView>();
		public DungeonHazardView[] hazards = Array.Empty<DungeonHazardView>();
		public StoredPveReward[] rewards = Array.Empty<StoredPveReward>();
	}

	[Serializable]
	public sealed class FarmOrderLine
	{
		public string itemId;
		public int quantity = 1;
	}

	[Serializable]
	public sealed class FarmWagonOffer
	{
		public int level = 1;
		public int weight = 1;
		public int gold = 50;
		public int experience = 16;
		public string title;
		public FarmOrderLine[] goods = Array.Empty<FarmOrderLine>();

		/// <summary>
		/// Returns null when the whole list is acceptable and otherwise the first error message.
		/// Checks run in order: the list size (1–100), then each offer's title, level, weight and
		/// reward, where gold and experience may not both be zero, then its goods (1–6 lines, known
		/// item ids, quantities 1–999, no repeated item). The null check inside Any short-circuits,
		/// so the later Select never reads a null line.
		/// </summary>
		public static string ValidationError(FarmWagonOffer[] offers, System.Collections.Generic.ICollection<string> items,
			System.Collections.Generic.ICollection<string> startingSeeds)
		{
			if (offers == null || offers.Length == 0 || offers.Length > 100)
				return "Укажите от 1 до 100 комбинаций.";
			foreach (var offer in offers)
				if (offer == null || string.IsNullOrWhiteSpace(offer.title) || offer.title.Length > 60 ||
					offer.level < 1 || offer.weight < 1 || offer.weight > 10000 ||
					offer.gold < 0 || offer.experience < 0 || offer.experience > 10000 ||
					(offer.gold == 0 && offer.experience == 0))
					return "Каждой комбинации нужны название, уровень, положительный вес и награда.";
				else if (offer.goods == null || offer.goods.Length == 0 || offer.goods.Length > 6 ||
					offer.goods.Any(g => g == null || !items.Contains(g.itemId) || g.quantity < 1 || g.quantity > 999) ||
					offer.goods.Select(g => g.itemId).Distinct().Count() != offer.goods.Length)
					return "Добавьте от 1 до 6 разных товаров, по 1–999 единиц каждого.";
			// This runs only after every offer has passed, so offers[0].goods is known to be
			// non-null. Every item the first offer asks for must be a starting seed.
			return offers[0].level != 1 || !offers[0].goods.All(g => startingSeeds.Contains(g.itemId))
				? "Первый заказ должен быть доступен с уровня 1 и состоять из культур, открытых на этом уровне."
				: null;
		}
	}

	public static class FarmWagonRoute
	{
		public const int TravelSeconds = 12;

		/// <summary>
		/// The fraction is clamped to 0–1 and spread over the road's segments. With 5 points and
		/// fraction 0.6, scaled is 2.4, giving index 2 and t 0.4. At fraction 1, scaled is 4 and
		/// index is capped at 3, so t is 1 and the result is the last point. The road needs at
		/// least two points, because index + 1 must exist.
		/// </summary>
		public static FarmRoadPoint Sample(FarmRoadPoint[] road, float fraction)
		{
			var scaled = Math.Clamp(fraction, 0f, 1f) * (road.Length - 1);
			var index = Math.Min((int)scaled, road.Length - 2);
			var t = scaled - index;
			return new FarmRoadPoint
			{
				x = road[index].x + (road[index + 1].x - road[index].x) * t,
				z = road[index].z + (road[index + 1].z - road[index].z) * t,
			};
		}
	}

	[Serializable]
	public sealed class FarmActivityState
	{
		public int xp;
		public int claimedTasks;
		public int planted;
		public int harvested;
		public int delivered;
		public int loginStreak;
		/// <summary>
		/// day and lastLoginClaim are whole day numbers, and NextLoginStreak compares them by
		/// adjacency.
		/// </summary>
		public long day;
		public long lastLoginClaim;
		public bool firstDeliveryCompleted;
		public string wagonToken;
		public double wagonDueAt;
		public double wagonArrivesAt;
		public double wagonLeftAt;
		public FarmWagonOffer order;

		public const int StartingGold = 1800;
		public const int TaskCount = 3;

		/// <summary>
		/// Levels 1–4 use the fixed table. Every other level is clamped to 1–10000 and times 20, so
		/// level 7 gives 140, and level 0 or a negative level gives 20.
		/// </summary>
		public static int LevelTarget(int level) => level switch { 1 => 20, 2 => 40, 3 => 100, 4 => 200, _ => Math.Min(10000, Math.Max(1, level)) * 20 };

		/// <summary>
		/// If today was already claimed, the streak is unchanged. If the last claim was yesterday,
		/// it advances and wraps after 7 (7 % 7 + 1 = 1, 3 gives 4). Any gap resets it to 1.
		/// LoginGold therefore ranges from 25 to 175.
		/// </summary>
		public int NextLoginStreak => lastLoginClaim != day
			? (lastLoginClaim == day - 1 ? loginStreak % 7 + 1 : 1)
			: loginStreak;

		public int LoginGold => 25 * NextLoginStreak;

		/// <summary>
		/// Task 2 always needs 1. Tasks 0 and 1 need 4, 6 or 8, rotated by day. On day 10, task 0
		/// gives (10 % 3) = 1, so 6, and task 1 gives 2, so 8.
		/// </summary>
		public int TaskTarget(int task)
			=> task == 2 ? 1 : 4 + (int)((day + task) % 3) * 2;

		/// <summary>
		/// Task 0 counts planting, task 1 harvesting, and any other number deliveries.
		/// </summary>
		public int TaskProgress(int task) => task switch
			{ 0 => planted, 1 => harvested, _ => delivered };

		/// <summary>
		/// Rewards grow with the task index: 15, 30 and 45 gold, and 5, 10 and 15 experience.
		/// </summary>
		public static int TaskGold(int task) => (task + 1) * 15;
		public static int TaskXp(int task) => (task + 1) * 5;
	}

	[Serializable]
	public sealed class FarmSeedOffer
	{
		public string id;
		public string title;
		public int gold;
		public int minLevel = 1;
		public int growthSeconds;
		public int sellGold;
		/// <summary>
		/// minLevel may be 0, which Valid accepts. This property lifts it to an unlock level of at
		/// least 1.
		/// </summary>
		public int UnlockLevel => Math.Max(1, minLevel);

		/// <summary>
		/// Accepts 1–40 characters that start with a lowercase ASCII letter and use only lowercase
		/// letters, digits and underscores.
		/// </summary>
		public static bool ValidId(string id)
		{
			if (string.IsNullOrEmpty(id) || id.Length > 40 || id[0] < 'a' || id[0] > 'z')
				return false;
			foreach (var c in id)
				if (c is not (>= 'a' and <= 'z') and not (>= '0' and <= '9') and not '_')
					return false;
			return true;
		}

		public static bool ValidTitle(string title) => !string.IsNullOrWhiteSpace(title) && title.Length <= 60;

		public bool Valid => ValidId(id) && ValidTitle(title) && minLevel >= 0 && gold >= 0 && sellGold >= 0 &&
			growthSeconds > 0;
	}

	[Serializable]
	public sealed class FarmPlant
	{
		public const int SlotsPerBed = 4;
		public string id, plotId, seedId, title;
		public int bedSlot;
		public int seedSlot;
		public double readyAt;

		public bool Ready(double utc) => readyAt <= utc;

		/// <summary>
		/// The four seed slots form a 2×2 grid inside one bed, centred on the bed's field slot.
		/// Even seedSlot values sit on the −x side and odd ones on +x. Slots 0–1 sit on −z and
		/// slots 2–3 on +z. Each is offset by 0.215 of the bed's width or depth.
		/// </summary>
		public float X(FarmPlotOffer plot) => plot.PlacedX(true, bedSlot) + (seedSlot % 2 == 0 ? -0.215f : 0.215f) * plot.BedWidth;
		public float Z(FarmPlotOffer plot) => plot.PlacedZ(true, bedSlot) + (seedSlot / 2 == 0 ? -0.215f : 0.215f) * plot.BedDepth;
	}

	[Serializable]
	public sealed class FarmStoredCrop
	{
		public const int StackSize = 20;
		public string seedId, title;
		public long count;

		/// <summary>
		/// Ceiling division by the stack size: a count of 45 gives 1 + 44 / 20 = 3 slots.
		/// StackQuantity then gives 20, 20 and 5, and 0 for any index outside 0 to Slots − 1.
		/// </summary>
		public long Slots => count <= 0 ? 0 : 1 + (count - 1) / StackSize;
		public int StackQuantity(long index) => index < 0 || index >= Slots ? 0
			: (int)Math.Min(StackSize, count - index * StackSize);
	}

	[Serializable]
	public sealed class FarmPlotOffer
	{
		public string id;
		public int number;
		public int requiredLevel;
		public int gold;
		public float x, z, size;
		public const int Columns = 3;
		public const int Rows = 2;
		public const int FieldCapacity = Columns * Rows;

		public float BuildingWidth => Math.Min(5f, size * 0.9f);
		/// <summary>
		/// Beds take 92% of a column's width and a row's depth, which leaves a gap between
		/// neighbouring beds.
		/// </summary>
		public float BedWidth => 0.92f * size / Columns;
		public float BedDepth => 0.92f * size / Rows;

		/// <summary>
		/// Non-field buildings always use slot 0. For a field, the point is normalised to the
		/// plot's 0–1 span and scaled to the 3×2 grid. Points outside the plot clamp to the nearest
		/// edge cell. The result is row-major: with size 6 centred at x = 0, px = 1 gives (1/6 +
		/// 0.5) × 3 = 2, so column 2.
		/// </summary>
		public int SlotAt(bool field, float px, float pz)
		{
			if (!field) return 0;
			var column = Math.Max(0, Math.Min(Columns - 1, (int)(((px - x) / size + 0.5f) * Columns)));
			var row = Math.Max(0, Math.Min(Rows - 1, (int)(((pz - z) / size + 0.5f) * Rows)));
			return row * Columns + column;
		}

		/// <summary>
		/// These return the centre of a slot's grid cell, or the plot centre when field is false.
		/// Slot 4 is column 1 and row 1, so it sits at x and at z + 0.25 × size.
		/// </summary>
		public float PlacedX(bool field, int slot) => field ? x + ((slot % Columns + 0.5f) / Columns - 0.5f) * size : x;
		public float PlacedZ(bool field, int slot) => field ? z + ((slot / Columns + 0.5f) / Rows - 0.5f) * size : z;

		/// <summary>
		/// A whole-plot building is blocked by any building on the plot. A field slot is blocked by
		/// a non-field building on the plot or by a field already in that slot.
		/// </summary>
		public bool Available(FarmBuilding[] buildings, bool field, int slot)
		{
			foreach (var building in buildings)
				if (building.plotId == id && (!field || !building.IsField || building.slot == slot))
					return false;
			return true;
		}
		/// <summary>
		/// Edges count as inside.
		/// </summary>
		public bool Contains(float px, float pz) => Math.Abs(px - x) <= size * 0.5f && Math.Abs(pz - z) <= size * 0.5f;
	}

	[Serializable]
	public sealed class FarmProductionRecipe
	{
		public string inputId;
		public string outputId;
		public string outputTitle;
		public int inputCount;
		public int seconds;
		public int sellGold;
		/// <summary>
		/// A recipe with an inputCount of zero or less needs no ingredients.
		/// </summary>
		public bool UsesIngredients => inputCount > 0;
	}

	[Serializable]
	public sealed class FarmBuildingOffer
	{
		public string id;
		public string title;
		public int level;
		public int gold;
		public int residents;
		public int requiredPopulation;
		public int fieldNumber;
		public int buildSeconds;
		public int storageCapacity;
		public bool decorative;
		public int civicBonus;
		public FarmProductionRecipe production;
		public float entranceX;
		public float entranceZ = -0.46f;

		public bool IsProducer => production != null && !string.IsNullOrEmpty(production.outputId);
		/// <summary>
		/// The price is computed in long to avoid overflow, then floored at 1. Gold 300 at rank 3
		/// gives 450, and gold 1 at rank 1 gives 0, which is raised to 1.
		/// </summary>
		public long UpgradeGold(int rank) => Math.Max(1L, (long)gold * rank / 2);
		public bool IsField => id == "field";
		/// <summary>
		/// Any of the four road template ids counts as a road.
		/// </summary>
		public bool IsRoad => FarmRoadGrid.TrySurface(id, out _);
	}

	[Serializable]
	public sealed class FarmBuilding
	{
		public const int MaxRank = 3;
		public string plotId;
		public string templateId;
		public string instanceId;
		public int quarterTurns;
		public int residents;
		public int slot;
		public int storageCapacity;
		public float offsetX;
		public float offsetZ;
		public int rank;
		public int outputCount;
		public string outputId, outputTitle;
		public double productAt;
		public double finishesAt;

		/// <summary>
		/// Buildings without an instance id are identified by their plot.
		/// </summary>
		public string PlacementId => string.IsNullOrEmpty(instanceId) ? plotId : instanceId;
		/// <summary>
		/// A stored rank of 0 or less reads as rank 1.
		/// </summary>
		public int Rank => Math.Max(1, rank);
		public bool IsField => templateId == "field";
		public bool Ready(double utc) => finishesAt <= utc;

		/// <summary>
		/// Adds about a fifth, rounded, and at least 1. A capacity of 10 becomes 12, 3 becomes 4,
		/// and 0 or less stays 0. The sum is capped at int.MaxValue.
		/// </summary>
		public static int UpgradedStorage(int capacity)
			=> capacity <= 0 ? 0 : (int)Math.Min(int.MaxValue, capacity + Math.Max(1L, (capacity + 2L) / 5));
	}

	[Serializable]
	public sealed class FarmFieldTier
	{
		public int gold = 100;
		public int population = 5;
	}

	[Serializable]
	public sealed class FarmDefinition
	{
		public const string Id = "personal_farm";
		public string id;
		public float minX, maxX, minZ, maxZ;
		public float height;
		public float spawnX, spawnZ, spawnYaw;
		public FarmPlotOffer[] plots;
		public FarmBuildingOffer[] shop;
		public FarmRoadPoint[] road;
		public FarmRoadGrid roadGrid;
		public int roadGold;
		public FarmFieldTier[] fields;
		public FarmSeedOffer[] seeds;
		public FarmWagonOffer[] wagonOrders;
		public float wagonStop;
		public float wagonRange;

		/// <summary>
		/// Plots open at level 1, cheapest first, with ties broken by plot number.
		/// </summary>
		public IEnumerable<FarmPlotOffer> StarterPlots()
			=> plots.Where(p => p.requiredLevel <= 1).OrderBy(p => p.gold).ThenBy(p => p.number);

		/// <summary>
		/// Picks the cheapest house available at level 1 with no population requirement. The
		/// ordinal id tie-break makes the choice the same on every machine. A null shop or no match
		/// gives null.
		/// </summary>
		public static FarmBuildingOffer CheapestStarterHouse(FarmBuildingOffer[] shop)
		{
			if (shop == null) return null;
			return shop.Where(o => o != null && o.residents > 0 && o.level <= 1 && o.requiredPopulation == 0)
				.OrderBy(o => o.gold).ThenBy(o => o.id, StringComparer.Ordinal).FirstOrDefault();
		}

		/// <summary>
		/// built is the number of fields already owned and indexes the tier table. The offer is
		/// created on each call, and fieldNumber is 1-based. Once every tier is used, the result is
		/// null.
		/// </summary>
		public FarmBuildingOffer NextField(int built)
		{
			if (built >= fields.Length) return null;
			var current = fields[built];
			return new FarmBuildingOffer
			{
				id = "field",
				title = "Поле",
				level = 1,
				gold = current.gold,
				requiredPopulation = current.population,
				fieldNumber = built + 1,
			};
		}
		public bool Contains(double x, double z) => x >= minX && x <= maxX && z >= minZ && z <= maxZ;

		/// <summary>
		/// Returns the first problem found, or null. ignore lets a plot already in the list be
		/// checked without clashing with itself.
		/// </summary>
		public string PlotError(FarmPlotOffer p, FarmPlotOffer ignore = null)
		{
			if (p == null || p.number < 1 || p.gold < 1 || p.requiredLevel < 1 || !(p.size > 0f)) return "Номер, уровень, цена и размер участка должны быть положительными.";
			var half = p.size * 0.5f;
			if (!Contains(p.x - half, p.z - half) || !Contains(p.x + half, p.z + half)) return "Часть участка выходит за границу фермы.";
			if (roadGrid == null || !(roadGrid.width > 0f) || !(roadGrid.plotSize > 0f)) return "Настройте дорожную сетку фермы.";
			// The plot must be exactly one grid cell, with its size equal to plotSize and its
			// centre on SnapCenter within 0.005.
			if (Math.Abs(p.size - roadGrid.plotSize) > 0.005f || Math.Abs(p.x - roadGrid.SnapCenter(p.x, roadGrid.originX)) > 0.005f || Math.Abs(p.z - roadGrid.SnapCenter(p.z, roadGrid.originZ)) > 0.005f)
				return "Участок должен занимать одну ячейку дорожной сетки.";
			// The plot plus one road width on every side must also fit inside the farm bounds.
			var whole = half + roadGrid.width;
			if (!Contains(p.x - whole, p.z - whole) || !Contains(p.x + whole, p.z + whole)) return "Дорожные клетки участка выходят за границу фермы.";
			if (p.Contains(spawnX, spawnZ)) return "Участок закрывает точку входа на ферму.";
			foreach (var o in plots)
			{
				if (o == null || ReferenceEquals(o, ignore)) continue;
				if (o.number == p.number) return "Номер участка уже занят.";
				// This is an overlap test for axis-aligned squares. A strict < lets edges touch:
				// two 6-wide plots with centres 6 apart pass.
				float minimum = (p.size + o.size) * 0.5f;
				if (Math.Abs(p.x - o.x) < minimum && Math.Abs(p.z - o.z) < minimum) return "Пересечение с участком № " + o.number + ".";
			}
			return null;
		}

		public bool Valid
		{
			get
			{
				// Requires the fixed farm id, spawn inside the bounds, non-empty bounds and every
				// plot passing PlotError against the others.
				if (id != Id || !Contains(spawnX, spawnZ) || !(maxX > minX) || !(maxZ > minZ) || plots == null) return false;
				for (int i = 0; i < plots.Length; i++)
				{
					var p = plots[i];
					if (PlotError(p, p) != null) return false;
				}
				return true;
			}
		}
	}

	[Serializable]
	public sealed class FarmRoadGrid
	{
		public const string TemplateId = "sand_road";
		/// <summary>
		/// templateIds and titles are parallel arrays, and a road surface's numeric value is its
		/// index in both.
		/// </summary>
		static readonly string[] templateIds = { "sand_road", "dirt_road", "stone_road", "city_road" };
		static readonly string[] titles = { "Песчаная дорога", "Земляная дорога", "Каменная дорога", "Городская дорога" };
		public float originX;
		public float originZ;
		public float plotSize;
		public float width;

		public static bool TrySurface(string templateId, out FarmRoadSurface surface)
		{
			int index = Array.IndexOf(templateIds, templateId);
			// Unknown ids give the first surface and return false.
			surface = (FarmRoadSurface)(index < 0 ? 0 : index);
			return index >= 0;
		}
		public static string Title(FarmRoadSurface surface) => titles[(int)surface];

		/// <summary>
		/// Yields one offer per surface, all at the same price and level 1. New instances are built
		/// on each enumeration.
		/// </summary>
		public static IEnumerable<FarmBuildingOffer> Offers(int gold)
		{
			for (int i = 0; i < templateIds.Length; ++i)
				yield return new FarmBuildingOffer { id = templateIds[i], title = titles[i], gold = gold, level = 1 };
		}

		/// <summary>
		/// Distance between neighbouring plot centres: one plot plus one road strip.
		/// </summary>
		public float Pitch => plotSize + width;

		/// <summary>
		/// Moves a coordinate to the middle of its block. With origin 0, plotSize 6 and width 2,
		/// the pitch is 8, so 13 → floor(1.625) = 1 → 12. This matches the plot centre that Axis
		/// lays out, start + width/2 + plotSize/2.
		/// </summary>
		public float SnapCenter(float value, float origin)
			=> origin + ((float)Math.Floor((value - origin) / Pitch) + 0.5f) * Pitch;

		public IEnumerable<FarmRoadCell> Around(FarmPlotOffer plot)
		{
			// The plot's block starts at index 3 × block. Walking offsets 0–3 and keeping only the
			// border yields the 12 cells of the ring around the plot. The four corners are road
			// crossings, and the rest are half-plot-long road pieces along each side.
			int col = 3 * (int)Math.Floor((plot.x - originX) / Pitch), row = 3 * (int)Math.Floor((plot.z - originZ) / Pitch);
			for (int z = 0; z <= 3; ++z) for (int x = 0; x <= 3; ++x) if (z == 0 || z == 3 || x == 0 || x == 3) yield return Cell(col + x, row + z);
		}

		/// <summary>
		/// Returns the first ring cell containing the point, or false and a default cell.
		/// </summary>
		public bool TryPick(FarmPlotOffer plot, float x, float z, out FarmRoadCell result)
		{
			foreach (var cell in Around(plot))
				if (cell.Contains(x, z)) { result = cell; return true; }
			result = default;
			return false;
		}

		public FarmRoadCell Cell(int col, int row)
		{
			Axis(col, originX, out float x, out float sizeX);
			Axis(row, originZ, out float z, out float sizeZ);
			return new FarmRoadCell(col, row, x, z, sizeX, sizeZ);
		}

		/// <summary>
		/// The double modulo keeps offset in 0–2 for negative indices, so −1 gives offset 2 and
		/// block −1. Offset 0 is the road strip centred on the block start. Offsets 1 and 2 are the
		/// two halves of the plot span. With pitch 8, width 2 and plotSize 6, index 4 is centred at
		/// 8 + 1 + 1.5 = 10.5 with size 3.
		/// </summary>
		void Axis(int index, float origin, out float center, out float size)
		{
			int offset = (index % 3 + 3) % 3, block = (index - offset) / 3;
			float start = origin + block * Pitch;
			size = offset == 0 ? width : plotSize * 0.5f;
			center = offset == 0 ? start : start + width * 0.5f + (offset - 0.5f) * size;
		}
	}

	public readonly struct FarmRoadCell
	{
		public readonly int col, row;
		public readonly float x, z, sizeX, sizeZ;

		public FarmRoadCell(int col, int row, float x, float z, float sizeX, float sizeZ)
		{ this.col = col; this.row = row; this.x = x; this.z = z; this.sizeX = sizeX; this.sizeZ = sizeZ; }

		public string Id => Key(col, row);
		public static string Key(int col, int row) => col.ToString(CultureInfo.InvariantCulture) + "_" + row.ToString(CultureInfo.InvariantCulture);

		/// <summary>
		/// The id must split into exactly two integers. At least one of them must be a multiple of
		/// 3, so the cell lies on a road strip and not inside a plot. Rebuilding the key must give
		/// the same text, which rejects forms such as "03_0" or "+3_0".
		/// </summary>
		public static bool Indices(string id, out int col, out int row)
		{
			col = row = 0;
			if (string.IsNullOrEmpty(id) || id.Length > 25) return false;
			var parts = id.Split('_');
			return parts.Length == 2 && int.TryParse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out col) &&
				int.TryParse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out row) &&
				(col % 3 == 0 || row % 3 == 0) && Key(col, row) == id;
		}

		public static bool ValidId(string id) => Indices(id, out _, out _);
		public bool Contains(float px, float pz)
			=> Math.Abs(px - x) <= sizeX * 0.5f && Math.Abs(pz - z) <= sizeZ * 0.5f;
	}

	public struct FarmRoadJunction
	{
		public FarmRoadCell cell;
		public float x, z, distance;
		public int side;
		public int segment;
		/// <summary>
		/// The rectangle runs from the cell centre to the junction point and is widened by half the
		/// width on every side.
		/// </summary>
		public bool Covers(float px, float pz, float width)
			=> px >= Math.Min(cell.x, x) - width * 0.5f && px <= Math.Max(cell.x, x) + width * 0.5f && pz >= Math.Min(cell.z, z) - width * 0.5f && pz <= Math.Max(cell.z, z) + width * 0.5f;
	}

	public static class FarmRoadJunctions
	{
		/// <summary>
		/// For each road cell, finds the closest point on the road polyline straight along x or
		/// along z, within one pitch. The first pass keeps the best candidate per cell and side.
		/// The second pass collapses runs of neighbouring cells that share a side into one junction
		/// each.
		/// </summary>
		public static FarmRoadJunction[] Find(FarmDefinition map, IEnumerable<FarmRoadCell> cells)
		{
			var best = new Dictionary<(int, int, int), FarmRoadJunction>();
			var occupied = new HashSet<(int, int)>();
			foreach (var cell in cells) occupied.Add((cell.col, cell.row));
			foreach (var cell in cells)
			{
				var nearest = new FarmRoadJunction { distance = float.PositiveInfinity };
				void Consider(float cx, float cz, bool vertical, int segment)
				{
					// A candidate is dropped unless it is strictly nearer than the current best.
					// It is also dropped if it leaves the cell toward a neighbour that is already
					// road, or if its path crosses any plot grown by half a road width minus a
					// 0.01 tolerance.
					float distance = Math.Abs(vertical ? cz - cell.z : cx - cell.x);
					if (distance >= nearest.distance || distance > map.roadGrid.Pitch) return;
					int dc = vertical ? 0 : Math.Sign(cx - cell.x), dr = vertical ? Math.Sign(cz - cell.z) : 0;
					if (distance > 0.5f * (vertical ? cell.sizeZ : cell.sizeX) && occupied.Contains((cell.col + dc, cell.row + dr))) return;
					float half = map.roadGrid.width * 0.5f;
					foreach (var p in map.plots)
					{
						float h = p.size * 0.5f + half - 0.01f;
						if (Math.Min(cell.x, cx) < p.x + h && Math.Max(cell.x, cx) > p.x - h && Math.Min(cell.z, cz) < p.z + h && Math.Max(cell.z, cz) > p.z - h) return;
					}
					// side is 1 or 4 for a connector toward +z or −z, and 2 or 8 for +x or −x. A
					// side of 0 means nothing was found.
					nearest = new FarmRoadJunction { cell = cell, x = cx, z = cz, distance = distance, segment = segment, side = vertical ? (cz >= cell.z ? 1 : 4) : (cx >= cell.x ? 2 : 8) };
				}
				for (int i = 1; i < map.road.Length; ++i)
				{
					var a = map.road[i - 1]; var b = map.road[i];
					// Segments with equal x on both ends are skipped here, and equal z on the next
					// line, so the interpolation never divides by zero.
					if (a.x != b.x && cell.x >= Math.Min(a.x, b.x) && cell.x <= Math.Max(a.x, b.x)) Consider(cell.x, a.z + (cell.x - a.x) / (b.x - a.x) * (b.z - a.z), true, i - 1);
					if (a.z != b.z && cell.z >= Math.Min(a.z, b.z) && cell.z <= Math.Max(a.z, b.z)) Consider(a.x + (cell.z - a.z) / (b.z - a.z) * (b.x - a.x), cell.z, false, i - 1);
				}
				if (nearest.side != 0) best[(cell.col, cell.row, nearest.side)] = nearest;
			}
			var result = new List<FarmRoadJunction>();
			foreach (var candidate in best.Values)
			{
				// Connectors along z on neighbouring columns form a run along col. Connectors
				// along x run along row.
				bool horizontal = candidate.side == 1 || candidate.side == 4;
				int dc = horizontal ? 1 : 0, dr = horizontal ? 0 : 1;
				// Only cells with no predecessor in the run start a walk, so each run is handled
				// once.
				if (best.ContainsKey((candidate.cell.col - dc, candidate.cell.row - dr, candidate.side))) continue;
				var merged = candidate; int col = candidate.cell.col, row = candidate.cell.row;
				// The increments sit in the loop condition, so continue still moves to the next
				// cell. Crossing cells (both indices multiples of 3) win over other cells. Among
				// cells of the same kind, only a strictly nearer one replaces the current pick, so
				// ties keep the earlier cell.
				while (best.TryGetValue((col += dc, row += dr, candidate.side), out var next))
				{
					bool nextCrossing = next.cell.col % 3 == 0 && next.cell.row % 3 == 0, mergedCrossing = merged.cell.col % 3 == 0 && merged.cell.row % 3 == 0;
					if (nextCrossing == mergedCrossing && !(next.distance < merged.distance)) continue;
					if (!nextCrossing && mergedCrossing) continue;
					merged = next;
				}
				result.Add(merged);
			}
			return result.ToArray();
		}
	}

	[Serializable]
	public sealed class HeroCategory
	{
		public string id, name, damageAttribute;
		public int healthRegen = 1, manaRegen = 1;
	}

	[Serializable]
	public sealed class HeroClass
	{
		public string id, name, description, category;
		public string skin, icon, projectile;
		public string[] skills = Array.Empty<string>();
		/// <summary>
		/// Unset classes keep multipliers of 1, an 8–10 base hit, range 1.8, interval 1.25 and
		/// windup 0.30.
		/// </summary>
		public float damageMultiplier = 1;
		public float healthMultiplier = 1;
		public float attackSpeedBonus;
		public float armorBonus;
		public int manaBonus;
		public float damageMin = 8, damageMax = 10, range = 1.8f, interval = 1.25f;
		public float windup = 0.30f;
		public float projectileSpeed;
	}

	[Serializable]
	public sealed class HeroSkill
	{
		public string id, name, description, icon, kind, target;
		public float range = 12;
		public int maxTargets = 1;
		/// <summary>
		/// Each array starts with five zeroed entries. pvpSelfHealMultiplier defaults to 1, and the
		/// other pvp values default to 0.
		/// </summary>
		public float[] power = new float[5], mana = new float[5], cooldown = new float[5];
		public bool passive;
		public float duration;
		public float radius;
		public float castSeconds;
		public const int CleaveArcDegrees = 210;
		public float pvpDuration, pvpMoveSlow, pvpSelfRangedReduction, pvpSelfHealMultiplier = 1;
	}
}
