/*
 * Defines the player-versus-player records. PvpProgress saves per-player ratings, win, loss and
 * draw counts, timed state such as pkUntil and protectionUntil, a recovery snapshot and a match
 * result. PvpSettings holds timers, rating-change limits, polygon zones for safe areas and arena
 * bounds, and team point lists. The remaining types are leaderboard rows, dropped loot and view
 * records for the arena and queue. The Until and At fields are double timestamps that are only
 * stored here, and no type holds logic.
 */
using System;


namespace Obvera.Dedicated
{
    [Serializable]
    public sealed class PvpProgress
    {
        public int version = 1;
        /// <summary>
        /// The four arrays have six slots each, so any index into them must lie between 0 and 5.
        /// </summary>
        public int[] rating = new int[6];
        public int[] wins = new int[6];
        public int[] losses = new int[6];
        public int[] draws = new int[6];
        public double pkUntil, aggressorUntil, deserterUntil, protectionUntil;
        public bool attackPeaceful;
        public ArenaRecovery recovery;
        public ArenaResult result;
    }
    [Serializable]
    public sealed class ArenaRecovery
    {
        public string matchId;
        public double x, z, yaw;
        public int health, mana;
        public double globalReadyAt;
        /// <summary>
        /// Reuses LearnedSkill, so each saved cooldown carries an id, a level and a readyAt value.
        /// </summary>
        public LearnedSkill[] cooldowns = Array.Empty<LearnedSkill>();
    }
    [Serializable]
    public sealed class ArenaResult
    {
        public string matchId;
        public string outcome;
        public int bracket, delta, rating, ownScore, enemyScore;
    }
    [Serializable]
    public sealed class PvpPoint { public double x, z; }
    [Serializable]
    public sealed class PvpZoneDefinition
    {
        public string id, name;
        /// <summary>
        /// A zone is an ordered point list that starts empty; with fewer than three vertices it
        /// encloses no area.
        /// </summary>
        public PvpPoint[] vertices = Array.Empty<PvpPoint>();
    }
    [Serializable]
    public sealed class PvpSettings
    {
        public int version = 1;
        public double aggressionSeconds = 60;
        /// <summary>
        /// 3600 seconds is one hour; pkScaleHours is kept in hours rather than seconds.
        /// </summary>
        public double pkSecondsPerKill = 3600;
        public double pkScaleHours = 50;
        public double pkDropCap = .8;
        public double returnProtectionSeconds = 10;
        public double queueConsentSeconds = 30;
        public double matchReadySeconds = 30;
        public double preparationSeconds = 20;
        public double roundSeconds = 300;
        public double reconnectSeconds = 60;
        public double deserterSeconds = 600;
        public double resultSeconds = 60;
        public double levelWeight = 25;
        public double ratingScale = 100;
        public double searchExpandSeconds = 15;
        public int rounds = 3;
        /// <summary>
        /// Together with maxRatingChange this gives bounds of 5 to 50.
        /// </summary>
        public int minRatingChange = 5;
        public int maxRatingChange = 50;
        public double tauntSeconds = 3, tauntReduction = .2;
        /// <summary>
        /// 5d × 60d gives 300, which is five minutes in seconds; lootPrivateSeconds of 30 is a
        /// tenth of that.
        /// </summary>
        public double lootLifetime = 5d * 60d, lootPrivateSeconds = 30;
        public PvpZoneDefinition[] safeZones = Array.Empty<PvpZoneDefinition>();
        public PvpZoneDefinition arenaBounds;
        public PvpPoint[] teamA = Array.Empty<PvpPoint>(), teamB = Array.Empty<PvpPoint>();
    }
    [Serializable]
    public sealed class ArenaStanding
    {
        public string id, name;
        public int bracket, level, rating, wins, losses, draws;
    }
    [Serializable]
    public sealed class PvpGroundItem
    {
        public string chestId;
        public string scope;
        public string id, itemId, instanceId, victimId;
        public long count;
        public double x, z, publicAt, expiresAt;
        /// <summary>
        /// owners starts as an empty array rather than null.
        /// </summary>
        public string[] owners = Array.Empty<string>();
    }
    [Serializable]
    public sealed class ArenaMemberView
    {
        public string id, name;
        public int team, health, maxHealth;
        public bool connected, eliminated, accepted;
    }
    [Serializable]
    public sealed class PvpView
    {
        public double now, pkUntil, aggressorUntil, protectionUntil, deserterUntil, deadline, searchStarted;
        public string safeZone, phase, queueId, matchId, map, message;
        public bool attackPeaceful, canFight, accepted, leader;
        public int bracket, found, required, round, ownScore, enemyScore, team;
        /// <summary>
        /// ratings starts empty, unlike the six-slot arrays in PvpProgress.
        /// </summary>
        public int[] ratings = Array.Empty<int>();
        public ArenaMemberView[] members = Array.Empty<ArenaMemberView>();
        public ArenaStanding[] standings = Array.Empty<ArenaStanding>();
        public ArenaResult result;
    }
}
