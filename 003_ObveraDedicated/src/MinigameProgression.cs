/*
 * Describes a queued ice minigame. A catalogue lists game definitions, each with regions, spawn
 * points, shop items and a large tuning block. MiniGameProgress is the per-player record. Actor,
 * effect, skill and match view types report a running match. MiniRegion is the only type with
 * behaviour, a rectangle hit test. Related tuning values such as the turn tables, the drop tables
 * and the rank arrays are stored as parallel arrays of equal length. The view arrays start empty
 * rather than null, so they can be iterated without a null check.
 */
using System;


namespace Obvera.Dedicated
{
    [Serializable]
    public sealed class MiniGameProgress
    {
        public DungeonRecovery recovery;
        public string gameId, lastRun, outcome;
    }
    [Serializable]
    public sealed class MiniGameDefinition
    {
        public bool disabled;
        public string id = "slide_ninja", name = "Slide Ninja Slide — Numb/Encore", module = "slide", worldPrefab = "MiniGames/SlideNinja", skin = "illidan";
        public string description = "Четыре личных раунда на льду. Войди в круг погибшего союзника, чтобы его воскресить.";
        /// <summary>
        /// capacity 5 and rounds 4 match the defaults in MiniGameView, so a view that has not been
        /// filled from a definition shows the same numbers.
        /// </summary>
        public int version = 1, capacity = 5, rounds = 4, rewardGold = 10;
        public double searchSeconds = 120, readySeconds = 30, reconnectSeconds = 60;
        public MiniRegion[] regions = Array.Empty<MiniRegion>();
        public MiniSpawn[] spawns = Array.Empty<MiniSpawn>();
        public MiniItem[] items = Array.Empty<MiniItem>();
        public SlideNinjaTuning slide = new SlideNinjaTuning();
    }
    [Serializable]
    public sealed class SlideNinjaTuning
    {
        public int version = 1;
        public int startGold = 100, finishGold = 200, finishExperience = 300, checkpointExperience = 150, finishScore = 5, mobHealth = 550;
        public double walkSpeed = 8.75, slideSpeed = 10, mobSpeed = 8.75;
        public double contactRadius = 1;
        public double skillMana = 75;
        public double checkpointGrowth = 1.08;
        public double reviveRadius = 2.15, reviveMana = 100;
        public int reviveGold = 30, reviveExperience = 50, revivedGoldCost = 15, revivedExperienceCost = 20;
        public double baseIntellect = 15, intellectPerLevel = 2.6, manaPerIntellect = 15, regenPerIntellect = .05, itemRegenBase = .01;
        public double shopRange = 11.25, stockSeconds = 120, pickupRange = 1.75, dropSeconds = 5, dropLifetime = 30, speedDuration = 45, speedMultiplier = 1.6;
        public double wanderDistance = 6.25, wanderPauseMin = 5, wanderPauseMax = 10;
        public double mobCollision = .8, mobArrivalRadius = .4, maxMoveSpeed = 10;
        public double mobTurnTick = .03, mobTurnRadians = .6, mobPropDegrees = 60;
        public double mobVisualAcceleration = .05, mobVisualMaxStep = .18;
        public double mobYieldSeconds = .45, mobRepathSeconds = .06, mobStuckSeconds = 2;
        public double mobAvoidanceSeconds = .075, mobFollowingYield = .15, mobHomeRadius = 2;
        /// <summary>
        /// Both turn tables have seventeen entries. mobTurnError rises from 0 to 180, and
        /// mobTurnStep holds the value at the same index. mobTurnStep flattens at 10.313 for its
        /// last two entries, so the errors 70 and 180 pair with the same step.
        /// </summary>
        public double[] mobTurnError = { 0, .25, .5, 1, 2, 4, 6, 8, 10, 15, 20, 30, 40, 50, 60, 70, 180 };
        public double[] mobTurnStep = { 0, .009, .026, .078, .247, .725, 1.4165, 2.4235, 3.008, 4.207, 4.9755, 6.272, 7.5, 8.4055, 9.534, 10.313, 10.313 };
        public double leapDelay = 1, thawDelay = 1, thawRadius = 1.6, thawRange = 25, rootsRange = 20, rootsCooldown = 8, auraRange = 22.5, auraPerRank = .75;
        /// <summary>
        /// Each rank array has three entries. leapMin stays below leapMax at every index: 0 and 10,
        /// 2.5 and 15, 7.5 and 22.5.
        /// </summary>
        public double[] leapCooldown = { 10, 20, 30 }, leapMin = { 0, 2.5, 7.5 }, leapMax = { 10, 15, 22.5 };
        public double[] thawCooldown = { 22, 30, 45 }, thawDuration = { 7, 15, 30 };
        public double[] rootsDuration = { 9, 24, 36 }, rootsDamage = { 15, 15, 25 };
        /// <summary>
        /// levelThresholds has ten strictly rising entries starting at 0. dropWeights has eleven
        /// entries summing to 100, one for each dropItems string at the same index, so the first
        /// string holds 20 of the 100.
        /// </summary>
        public int[] levelThresholds = { 0, 200, 500, 900, 1400, 2000, 2700, 3500, 4400, 5400 }, dropWeights = { 20, 20, 20, 10, 10, 6, 3, 3, 3, 3, 2 };
        public string[] dropItems = { "pman", "pspd", "bspd", "rwiz", "penr", "I003", "I002", "I001", "I000", "texp", "tkno" };
    }
    [Serializable]
    public sealed class MiniRegion
    {
        public string id, kind;
        public int order, extra;
        public double x, z, width, height;
        /// <summary>
        /// Axis-aligned test around the centre (x, z) with inclusive edges. With x 10 and width 4,
        /// px from 8 to 12 passes and 12.01 fails. A zero width or height admits only points on the
        /// centre line, and a negative one admits none.
        /// </summary>
        public bool Contains(double px, double pz) => Math.Abs(px - x) <= width * .5 && Math.Abs(pz - z) <= height * .5;
    }
    [Serializable]
    public sealed class MiniSpawn { public string id, kind, area; public double x, z, yaw; }
    [Serializable]
    public sealed class MiniItem
    {
        public string id, name, description, cooldownGroup;
        /// <summary>
        /// stock defaults to 99, while every other number defaults to zero.
        /// </summary>
        public int price, stock = 99, experience, levels;
        public double mana, speed, regen;
        public double cooldown, restockSeconds;
        public bool consumable, powerup;
    }
    [Serializable]
    public sealed class MiniCatalog { public MiniGameDefinition[] games = Array.Empty<MiniGameDefinition>(); }
    [Serializable]
    public sealed class MiniActorView
    {
        public string id, name, kind, outcome, cast;
        public double x, z, yaw, rootUntil, castUntil, diedAt, markerX, markerZ, walkSpeed;
        public int playerSlot, round, checkpoint, level, castSequence, auraRank;
        public int revives;
        /// <summary>
        /// connected defaults to true, so an actor record that never sets it reports as connected.
        /// </summary>
        public bool moving, sliding, hidden, connected = true;
    }
    [Serializable]
    public sealed class MiniEffectView
    {
        public string id, kind;
        public int playerSlot;
        public double x, z, radius, startsAt, endsAt;
    }
    [Serializable]
    public sealed class MiniSkillView
    {
        public string id, name;
        public int rank, requiredLevel;
        public double cooldown, manaCost;
        public bool canLearn, canCast;
    }
    [Serializable]
    public sealed class MiniGameView
    {
        public string gameId, runId, queueId, phase = "idle", outcome, worldPrefab, skin, shopId;
        public bool eligible, leader, accepted, shop;
        /// <summary>
        /// round and level start at 1 and checkpoints at 14. capacity and rounds mirror the
        /// MiniGameDefinition defaults of 5 and 4.
        /// </summary>
        public int capacity = 5, found, round = 1, rounds = 4, checkpoint, checkpoints = 14, experience, gold, points, score, level = 1, revives, rewardGold;
        public double now, deadline, searchStarted, matchStartedAt, mana, maxMana, manaRegen;
        public double moveSpeed;
        public string[] inventory = Array.Empty<string>();
        public string[] inventoryIds = Array.Empty<string>();
        public string[] nearbyShopIds = Array.Empty<string>(), shopErrors = Array.Empty<string>();
        public MiniItem[] items = Array.Empty<MiniItem>();
        public string[] stockShopIds = Array.Empty<string>();
        public int[] shopStock = Array.Empty<int>();
        public double[] itemCooldowns = Array.Empty<double>();
        public MiniSkillView[] skills = Array.Empty<MiniSkillView>();
        public MiniActorView[] actors = Array.Empty<MiniActorView>();
        public MiniEffectView[] effects = Array.Empty<MiniEffectView>();
        public MiniGameDefinition[] catalog = Array.Empty<MiniGameDefinition>();
    }
}
