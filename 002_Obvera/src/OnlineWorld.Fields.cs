/*
 * Reads whole WebSocket text messages and holds the state of the client's main MonoBehaviour: chat
 * rows and drafts, party, dungeon, arena and farm data, quest and inventory views, loadable mode
 * maps, window layout and camera settings. NativeSocketReader joins a message's frames into one
 * UTF-8 string and throws on non-text or oversized input. The incoming field is a thread-safe
 * string queue, so it can be written and read from different threads. The intent classes are plain
 * serializable field bags with a request id, shaped for JSON. Many static string arrays are
 * parallel tables that must keep the same length and order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using UnityEngine;
using Obvera.Dedicated;

namespace Obvera
{
    // Асинхронный стример для чтения полного текстового сообщения WebSocket без замены основного клиента.
    static class NativeSocketReader
    {
        /// <summary>
        /// Reads frames into the caller's buffer and appends each one to a memory stream until a
        /// frame is marked EndOfMessage, so a message split over several receives comes back as one
        /// string. Cancelling the token ends the wait in ReceiveAsync. A message of zero bytes
        /// yields an empty string.
        /// </summary>
        public static async System.Threading.Tasks.Task<string> ReadAsync(System.Net.WebSockets.WebSocket socket, byte[] buffer, System.Threading.CancellationToken token)
        {
            // Disposed when the method returns or throws.
            using var data = new System.IO.MemoryStream();
            System.Net.WebSockets.WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                // A close frame also has a non-text type, so a peer closing the socket surfaces
                // here as a WebSocketException, as does any binary message.
                if (result.MessageType != System.Net.WebSockets.WebSocketMessageType.Text) throw new System.Net.WebSockets.WebSocketException("Invalid message");
                data.Write(buffer, 0, result.Count);
                // The cap counts all frames so far and is checked after writing. A message of
                // exactly 262144 bytes passes and one more byte throws. The stream can briefly
                // hold up to one buffer length beyond the cap.
                if (data.Length > 256 * 1024) throw new System.Net.WebSockets.WebSocketException("Oversized message");
            } while (!result.EndOfMessage);
            // GetBuffer returns the stream's backing array, which can be longer than the data, so
            // the explicit length is required. Decoding once at the end also keeps intact
            // multibyte UTF-8 characters that straddle two frames.
            return Encoding.UTF8.GetString(data.GetBuffer(), 0, (int)data.Length);
        }
    }

    public partial class OnlineWorld : MonoBehaviour
    {
        readonly Dictionary<string, HeroSpellVisual> heroAuras = new();
        int inputResumeFrame = -1;

        [Tooltip("Запас ближней плоскости ортографической камеры для высоких зданий. Не меняет масштаб, звук и плотность тумана.")]
        [Min(1f)] public float cameraNearClipPadding = 60f;
        float slidePanStart = -1f;

        sealed class ChatRow { public ChatEventView message; public GUIContent content; public float height; }
        /// <summary>
        /// Rows stay in arrival order; chatIds is a string set kept beside them for constant-time
        /// membership checks.
        /// </summary>
        readonly List<ChatRow> chatLines = new();
        readonly HashSet<string> chatIds = new();
        string chatChannel = "general";
        string chatDraft = "";
        string chatTarget = "";
        string partyTarget = "";
        bool chatFollow = true;

        [Serializable]
        sealed class DungeonIntent { public string requestId = Guid.NewGuid().ToString("N"); public string type, queueId, matchId, role, target; public bool enabled; public int bracket; }

        ChatMemberView[] partyMembers = Array.Empty<ChatMemberView>();
        bool dungeonTeamExpanded = true;
        readonly Dictionary<string, LineRenderer> dungeonHazards = new();
        FarmPlotOffer[] farmPlots = Array.Empty<FarmPlotOffer>();
        FarmPlotOffer[] ownedFarmPlots = Array.Empty<FarmPlotOffer>();
        FarmSeedOffer[] farmSeeds = Array.Empty<FarmSeedOffer>();
        FarmPlant[] farmPlants = Array.Empty<FarmPlant>();
        FarmStoredCrop[] farmStock = Array.Empty<FarmStoredCrop>();
        readonly Dictionary<string, int> guideOfferSlots = new();
        FarmBuildingOffer[] shopOffers = Array.Empty<FarmBuildingOffer>();
        FarmBuilding[] farmBuildings = Array.Empty<FarmBuilding>();
        FarmBuilding[] constructionSites = Array.Empty<FarmBuilding>();
        /// <summary>
        /// A set paired with a queue: the set answers membership and the queue keeps the order in
        /// which entries arrived.
        /// </summary>
        readonly HashSet<string> heardLoot = new(); readonly Queue<string> heardLootOrder = new();
        /// <summary>
        /// Unlike the other intent classes, requestId has no initializer here and stays null until
        /// assigned.
        /// </summary>
        [Serializable] sealed class FarmIntent { public string requestId, type, matchId, plotId, templateId, id; public int fieldNumber, bedSlot, amount, quarterTurns; public long stackIndex; public float x, z; }

        /// <summary>
        /// Both optional parts have defaults: target becomes an empty Rect at the origin and world
        /// becomes null.
        /// </summary>
        readonly struct FarmGuideCue
        {
            public readonly string title, instruction;
            public readonly Rect target;
            public readonly Vector3? world;
            public FarmGuideCue(string title, string instruction, Rect target = default, Vector3? world = null)
            {
                this.title = title; this.instruction = instruction; this.target = target; this.world = world;
            }
        }

        [Serializable]
        sealed class MiniIntent { public string requestId = Guid.NewGuid().ToString("N"); public string type, queueId, matchId, target, shopId, actorId; public bool enabled; public double x, z; }

        [Serializable]
        sealed class PvpIntent { public string requestId = Guid.NewGuid().ToString("N"); public string type, queueId, matchId; public int bracket; public bool enabled; }

        sealed class DamageText { public Vector3 position; public string text; public float time; public Color color; }

        /// <summary>
        /// Describes one loadable mode map. File, asset and title are fixed at construction, while
        /// prefab, bundle, loading, error and progress are mutable state for its load.
        /// </summary>
        sealed class ModeMap
        {
            public readonly string file, asset, title;
            public GameObject prefab;
            public AssetBundle bundle;
            public bool loading;
            public string error;
            public float progress;
            public ModeMap(string file, string asset, string title) { this.file = file; this.asset = asset; this.title = title; }
        }

        struct WindowHeader { public string id; public Rect body, title; public bool enabled; public Rect[] excluded; }

        /// <summary>
        /// Closed is the first member of both enums, so a default-initialized value of either one
        /// is Closed.
        /// </summary>
        enum FarmMenu { Closed, Shop, Farming, Housing, Storage, Decor, Factories, Civic }
        enum FarmPage { Closed, Wagon, Tasks, Login }
        bool partyExpanded = true;

        readonly Dictionary<string, HeroCardPreview> heroPreviews = new();
        /// <summary>
        /// Same set-plus-queue pairing as heardLoot and heardLootOrder.
        /// </summary>
        readonly HashSet<string> seenSkillEvents = new();
        readonly Queue<string> skillEventOrder = new();

        readonly Dictionary<string, LineRenderer> skillAreaRings = new();
        int rangeHoverFrame = -1;

        static readonly Color AimEnemyColor = new(1f, .25f, .16f), AimAreaColor = new(1f, .68f, .24f);

        static readonly string[] CharacterTabs = { "Класс", "Характеристики", "Умения" };
        /// <summary>
        /// AttributeKeys, AttributeNames, AttributeIcons and AttributeEffects are parallel: index i
        /// in each refers to the same attribute, so all four must change together.
        /// </summary>
        static readonly string[] AttributeKeys = { "strength", "endurance", "intellect", "agility" }, AttributeNames = { "Сила", "Выносливость", "Интеллект", "Ловкость" };
        static readonly string[] AttributeIcons = { "Strength", "Endurance", "Intellect", "Agility" };
        static readonly string[] AttributeEffects = { "Повышает защиту.", "Повышает максимальное здоровье.", "Повышает максимальную ману.", "Повышает уклонение с убывающим приростом." };
        /// <summary>
        /// Pairs by index with FarmDailyKeys.
        /// </summary>
        static readonly string[] FarmDailyNames = { "Посадить семена", "Собрать урожай", "Передать заказ повозке" };
        static readonly string[] FarmDailyKeys = { "plant", "harvest", "wagon" };
        static readonly string[] ActionKeys = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "-", "=", "Shift+1", "Shift+2", "Shift+3", "Shift+4", "Shift+5", "Shift+6" };
        /// <summary>
        /// Pairs by index with ShopNames, eight entries each.
        /// </summary>
        static readonly string[] ShopTypes = { "head", "chest", "legs", "hands", "feet", "cloak", "ring", "accessory" };
        static readonly string[] ShopNames = { "Голова", "Верх", "Поножи", "Руки", "Обувь", "Плащи", "Кольца", "Аксес." };
        /// <summary>
        /// Pairs by index with EmptySlotIcons across ten slots; both ring slots share one icon, as
        /// do both accessory slots.
        /// </summary>
        static readonly string[] SlotNames = { "Голова", "Грудь", "Ноги", "Кисти рук", "Ступни", "Спина", "Палец I", "Палец II", "Аксессуар I", "Аксессуар II" };
        static readonly string[] EmptySlotIcons = { "SlotHead", "SlotChest", "SlotLegs", "SlotHands", "SlotFeet", "SlotBack", "SlotRing", "SlotRing", "SlotTrinket", "SlotTrinket" };
        /// <summary>
        /// Four labels, the same count as the tiers 0 to 3 that VisualOptions.Preset distinguishes.
        /// </summary>
        static readonly string[] GraphicsPresets = { "Низкий", "Средний", "Высокий", "Встроенная графика" };
        static readonly int[] SceneScales = { 75, 85, 100 };
        /// <summary>
        /// Built once from SceneScales, giving "75 %", "85 %" and "100 %".
        /// </summary>
        static readonly string[] SceneScaleLabels = Array.ConvertAll(SceneScales, percent => percent + " %");
        static readonly string[] ShadowRanges = { "Обычная", "Ближняя (" + ClientGraphics.NearShadowDistance + " м)" };
        static readonly string[] ConnectionChoices = { "Авто", ".ru", ".fun" };
        static readonly string[] SlideShopOrder = { "I002", "I001", "I000", "I003", "tkno", "pman", "penr", "bspd", "rwiz", "pspd" };

        [Serializable]
        sealed class ClientPreferences
        { public int connectionMode; public VisualOptions video = VisualOptions.Preset(2); public SoundOptions sound = SoundOptions.Default; }
        [Serializable]
        struct VisualOptions
        {
            public int lighting, shadows, scenePercent; public bool ao, bloom, aa, sharp, nearShadows;
            /// <summary>
            /// Tier 3 has its own branch: lighting 1, shadows 1, 85 % scene scale, near shadows on
            /// and every effect off. Every other tier uses the formula. Tier 0 gives lighting 0,
            /// shadows 0 and no effects. Tier 1 gives lighting 1, shadows 2, bloom and
            /// anti-aliasing. Tier 2 gives lighting 2, shadows 3 and all four effects. These
            /// formula tiers all keep 100 % scale.
            /// </summary>
            public static VisualOptions Preset(int tier)
            {
                if (tier == 3) return new VisualOptions { lighting = 1, shadows = 1, scenePercent = 85, nearShadows = true };
                return new VisualOptions { lighting = tier, shadows = tier == 0 ? 0 : tier + 1, scenePercent = 100, ao = tier == 2, bloom = tier > 0, aa = tier > 0, sharp = tier == 2 };
            }
            /// <summary>
            /// Passes every field to ClientGraphics.Apply in one call.
            /// </summary>
            public void Apply() { ClientGraphics.Apply(lighting, shadows, ao, bloom, aa, sharp, scenePercent, nearShadows); }
        }

#pragma warning disable 0414
        string username = "", password = "", repeatPassword = "", characterName = "", email = "", status = "", localName = "";
        string playerTradeGold = "0", playerTradeQuantity = "1";
        WorkState[] learnedProfessions = Array.Empty<WorkState>();
        string localSkin = "citizen";
        readonly Dictionary<string, CharacterSkin> skins = new();
        readonly Dictionary<string, long> lastHarvest = new();
        string promoCode = "", promoMessage = "";
        float zoom = DefaultZoom;

        [Tooltip("Корни геометрии основного мира, скрываемые во время арены.")]
        public GameObject[] pvpWorldGeometry = Array.Empty<GameObject>();
        ArenaStanding[] arenaTop = Array.Empty<ArenaStanding>();
        int arenaBracket = 1;
        readonly List<GameObject> hiddenWorld = new();
        readonly Dictionary<string, PlayerState> playerPvpFlags = new();
        readonly Dictionary<string, VillagerActor> npcActors = new();
        readonly Dictionary<string, string> npcQuestMarkers = new();
        QuestInfo[] quests = Array.Empty<QuestInfo>();
        Vector3[] questPoints = Array.Empty<Vector3>();
        InventoryItemView[] inventory = Array.Empty<InventoryItemView>(), equipment = Array.Empty<InventoryItemView>();

        string[] actionSlots = Array.Empty<string>();
        int shopTab = 6;
#pragma warning restore 0414

        readonly Dictionary<string, TrainingTarget> trainingTargets = new();
        readonly Dictionary<string, long> lastTrainingHit = new();
        readonly Dictionary<string, MobVisual> mobs = new();
        readonly Dictionary<string, GameObject> groundLoot = new();
        readonly Dictionary<string, long> lastMobImpact = new();
        readonly List<DamageText> damageTexts = new();
        /// <summary>
        /// Each map is named by its file, its asset and its display title; its load state starts
        /// empty.
        /// </summary>
        readonly ModeMap slideMap = new("slide", "SlideNinja", "Slide Ninja"), denMap = new("den", "DenOfTheLost", "Логово заблудших"), arenaMap = new("arena", "OutlandArena", "Арена Запределья"), farmMap = new("farm", "PersonalFarm", "Ферма");
        readonly Queue<string> mapEvents = new();
        bool focusLogin = true;

        readonly HashSet<string> visibleEntities = new HashSet<string>();
        readonly Dictionary<string, Vector2> windowOffsets = new();
        readonly List<WindowHeader> windowHeaders = new();

        /// <summary>
        /// ~0 sets every bit, so by default all layers count.
        /// </summary>
        public LayerMask movementMask = ~0;
        public string worldId = "prototype";
        public string locationName = "Тихая заводь";
        public string arrivalText = "Твой первый шаг — у тихого лесного пруда.";
        public Vector3 entryFocus = new(0, 1.15f, 6f);
        /// <summary>
        /// The defaults span a 64 by 64 square centred on the origin.
        /// </summary>
        public Vector2 mapMin = new(-32, -32), mapMax = new(32, 32);
        public string serverUrl = "ws://127.0.0.1:8765/ws";
        public bool followPlayer = true;
        public bool edgeScrolling = true;
        public float cameraSpeed = 28f;

        readonly Dictionary<string, VillagerActor> actors = new Dictionary<string, VillagerActor>();
        readonly ConcurrentQueue<string> incoming = new ConcurrentQueue<string>();
        /// <summary>
        /// Starts at the same point as the default entryFocus.
        /// </summary>
        Vector3 cameraFocus = new(0, 1.15f, 6f);
        /// <summary>
        /// Offset from the focus point. Equal x and z magnitudes place the camera on the diagonal
        /// between the two axes.
        /// </summary>
        static readonly Vector3 WorldCameraOffset = new(10.206f, 15.309f, -10.206f);
        /// <summary>
        /// Same height as the world offset, with its horizontal distance moved onto -z. That
        /// distance is about 14.43 for 10.206 on both axes, so the camera looks straight along +z
        /// at the same range.
        /// </summary>
        static readonly Vector3 FarmCameraOffset = new(0, WorldCameraOffset.y, -new Vector2(WorldCameraOffset.x, WorldCameraOffset.z).magnitude);
        /// <summary>
        /// Vector3.back pitched 56 degrees about x and scaled to the world offset's full length,
        /// about 21.04. The result is roughly (0, 17.44, -11.77): the same distance, but steeper
        /// and straight behind.
        /// </summary>
        static readonly Vector3 SlideCameraOffset = Quaternion.Euler(56, 0, 0) * Vector3.back * WorldCameraOffset.magnitude;

        static readonly Color Muted = new(0.57f, 0.61f, 0.66f), Cream = new(0.89f, 0.87f, 0.8f), Gold = new(0.83f, 0.69f, 0.37f);

    }
}
