/*
 * Defines the data exchanged with the game server, and the objects that show server-driven mobs,
 * selectable targets and training dummies. Incoming state is deserialized into the wide
 * ServerMessage and its nested state classes, while small intent classes carry client requests
 * with a type string preset where it is fixed. MobVisual is fed each MobState through Apply, which
 * reacts to rising attack and shot counters and to death, and lines up a cleave animation with a
 * hazard warning's timing. Its Update then eases the transform toward the last received position
 * and chooses one animation pose by a fixed priority. TrainingTarget plays a hit sound and a short
 * fading wobble whenever Hit is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Obvera
{
    /// <summary>
    /// Every kind of server message deserializes into this one flat class. Fields a message does
    /// not carry keep their defaults, such as null strings and arrays, zero numbers and false, so
    /// readers have to handle null arrays.
    /// </summary>
    [Serializable]
    public class ServerMessage
    {
        public string farmGuidePlotId;
        public string farmGuideBuildingId;
        public Obvera.Dedicated.FarmActivityState farmActivity;
        public Obvera.Dedicated.FarmSeedOffer[] farmSeeds;
        public Obvera.Dedicated.FarmPlant[] farmPlants;
        public Obvera.Dedicated.FarmStoredCrop[] farmStock;
        public bool splitState;
        public Obvera.Dedicated.MiniGameDefinition[] games;
        public string farmVisit;
        public int farmLevel, farmFieldLimit;
        public long farmStorageCapacity;
        public string[] farmRoads;
        public Obvera.Dedicated.FarmRoadFinish[] farmRoadFinishes;
        public double farmUtc;
        public Obvera.Dedicated.FarmBuildingOffer[] farmShop;
        public Obvera.Dedicated.FarmBuilding[] farmBuildings;
        public Obvera.Dedicated.FarmWalker[] farmWalkers;
        public bool farmLayoutUpdated;
        public Obvera.Dedicated.FarmPlotOffer[] farmPlots;
        public Obvera.Dedicated.FarmPlotOffer[] ownedFarmPlots;
        public long farmGold, farmDollars;
        public string[] availableCrops;
        public bool harvesting;
        public float harvestFraction;
        public int actionSlotCount;
        public long inventoryRevision;
        public string[] actionBar;
        public Obvera.Dedicated.InventoryItemView[] equipment;
        public bool inventoryIntroduced;
        public Obvera.Dedicated.MiniGameView mini;
        public Obvera.Dedicated.DungeonView dungeon;
        public Obvera.Dedicated.PvpView pvp;
        public Obvera.Dedicated.PlayerTradeView playerTrade;
        public Obvera.Dedicated.HeroView hero;
        public Obvera.Dedicated.SkillVisualEvent[] skillEvents;
        public Obvera.Dedicated.SkillAreaView[] skillAreas;
        public ChatEventView chat;
        public string quote;
        public bool merchant, success;
        public Obvera.Dedicated.InventoryItemView[] inventory, shop;
        public WorkState profession;
        public WorkState[] learnedProfessions;
        public string type, message, id, name, world;
        public float x, z, worldTime;
        public float daySeconds;
        public float nightSeconds;
        public PlayerState[] players;
        public TrainingState[] targets;
        public TrainingHit[] combat;
        public long gold;
        public string[] visibleIds;
        public NpcState[] npcs;
        public QuestInfo[] quests;
        public string npcId, trackedId, routeMessage;
        public QuestRoutePoint[] route;
        public QuestOfferInfo[] offers;
        public MobState[] mobs;
        public GroundLootState[] loot;
        public string fog;
        public string openQuest;
        public int fogWidth, fogHeight, totalPlayers;
        public float fogLeft, fogBottom, fogSpacing;
        public int moveId;
    }

    [Serializable]
    internal sealed class HeroIntent
    {
        public string type, classId, skillId, attribute, target;
        public int rank, amount, buildRevision;
        public float x, z;
    }

    [Serializable]
    internal sealed class InventoryIntent
    {
        public string type, instanceId, target, requestId;
        public long inventoryRevision, count;
        public int slot;
    }

    /// <summary>
    /// MobVisual watches attackSequence and shotSequence as counters and reacts only when they
    /// increase.
    /// </summary>
    [Serializable]
    public sealed class MobState
    {
        public Obvera.Dedicated.HeroEffect[] effects;
        public string id, kind, name, state, shotTarget;
        public float x, z, yaw;
        public float shotX, shotZ;
        public float shotDuration;
        public bool moving;
        public int health, maxHealth, attackSequence, shotSequence;
    }

    [Serializable]
    public sealed class GroundLootState
    {
        public string id, name;
        public long count;
        public float x, z;
        public int gold;
        public bool canTake;
    }

    /// <summary>Клиентское отображение моба: плавно следует за состоянием с сервера, проигрывает анимации и звуки.</summary>
    public sealed class MobVisual : MonoBehaviour
    {
        OnlineWorld world;
        Animation animator;
        string idle, walk, attack, death, current;
        readonly List<string> attacks = new List<string>();
        readonly Dictionary<string, float> nextSpellSound = new Dictionary<string, float>();
        /// <summary>
        /// A value of -1 means no state has been applied yet, so the first Apply only records the
        /// counters and plays no attack, voice or arrow for events that happened before the mob was
        /// seen.
        /// </summary>
        int attackSequence = -1;
        int shotSequence = -1;
        Vector3 destination;
        Quaternion rotation;
        bool moving, dead;
        /// <summary>
        /// attackUntil, spellUntil and cleaveUntil are Time.time deadlines, and Update keeps the
        /// matching pose until they pass.
        /// </summary>
        float attackUntil;
        string cleavePose;
        /// <summary>
        /// Holds the id of the hazard warning being animated. While it is set, ordinary attack
        /// animations are held back.
        /// </summary>
        string cleaveId;
        /// <summary>
        /// Uses the same clock as the clock argument of Apply, not Unity time.
        /// </summary>
        double cleaveHitsAt;
        float cleaveUntil;
        GameObject livingModel;
        MobArchetype archetype;
        AudioSource audioSource;
        /// <summary>
        /// An unscaled-time gate shared by attack voices and selection sounds, so neither can
        /// follow the other too soon.
        /// </summary>
        float nextVoice;
        float spellUntil;
        string spellPose;
        public float LabelHeight => archetype.selectionHeight + 0.2f;

        /// <summary>
        /// Must run before Apply or Update, which rely on world and archetype. Pitch falls back to 1
        /// when the archetype's pitch is not positive. When the model has no Animation component,
        /// the method returns early and animator stays null, so the mob still moves and plays
        /// sounds but never animates.
        /// </summary>
        public void Initialize(OnlineWorld owner, GameObject model, MobArchetype archetype)
        {
            world = owner;
            this.archetype = archetype;
            livingModel = model;
            destination = transform.position;
            rotation = transform.rotation;
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = .65f;
            audioSource.minDistance = 18f; audioSource.maxDistance = 75f;
            audioSource.rolloffMode = AudioRolloffMode.Linear;
            audioSource.dopplerLevel = 0f; audioSource.volume = .75f;
            ClientSound.Bind(audioSource, ClientSound.Channel.Effects);
            audioSource.pitch = archetype.voicePitch > 0f ? archetype.voicePitch : 1f;
            animator = model.GetComponentInChildren<Animation>();
            if (animator == null) return;
            animator.enabled = true;
            animator.playAutomatically = false;
            animator.Stop();
            animator.cullingType = AnimationCullingType.AlwaysAnimate;
            if (!string.IsNullOrEmpty(archetype.cleaveAnimation) && animator.GetClip(archetype.cleaveAnimation) != null) cleavePose = archetype.cleaveAnimation;
            // Every clip loops by default. "Stand" is matched ignoring case and "Walk" exactly.
            // The cleave clip plays once and is kept out of the attack list. Other clips starting
            // with "Attack" play once and are collected in order, with the first as the default.
            // "Death" clamps so it holds its last frame.
            foreach (AnimationState state in animator)
            {
                state.wrapMode = WrapMode.Loop;
                if (state.name.Equals("Stand", StringComparison.OrdinalIgnoreCase)) idle = state.name;
                if (state.name == "Walk") walk = state.name;
                if (state.name == cleavePose) state.wrapMode = WrapMode.Once;
                else if (state.name.StartsWith("Attack"))
                {
                    attacks.Add(state.name);
                    if (attack == null) attack = state.name;
                    state.wrapMode = WrapMode.Once;
                }
                if (state.name == "Death") { death = state.name; state.wrapMode = WrapMode.ClampForever; }
            }
            // When no clip is named exactly "Stand", the first clip whose name starts with "Stand"
            // (case-sensitive) becomes the idle pose.
            if (idle == null) idle = animator.Cast<AnimationState>().Select(s => s.name).FirstOrDefault(n => n.StartsWith("Stand"));
        }

        /// <summary>
        /// Nothing happens while dead, for an empty id, or for the one excluded id. The "Acan" id
        /// always restarts the channel pose and holds it for 1.1 s. Any other id takes the spell
        /// pose only after the previous one has run out, and holds it for the clip length but at
        /// most 1 s.
        /// </summary>
        public void Spell(string id)
        {
            if (dead || string.IsNullOrEmpty(id) || id == "ACvs") return;
            if (animator != null && (id == "Acan" || Time.time >= spellUntil))
            {
                string pose = id == "Acan" ? "Stand Channel" : "Spell";
                if (animator.GetClip(pose) != null)
                {
                    if (current != pose) { animator.CrossFade(pose, .08f); current = pose; }
                    spellPose = pose;
                    spellUntil = Time.time + (id == "Acan" ? 1.1f : Mathf.Min(1f, animator[pose].length));
                }
            }
            // Each id has its own sound cooldown in unscaled time: 4 s for "Acan" and 0.7 s
            // otherwise. The cooldown is set only when a clip was found, and one id loads the file
            // of another id.
            if (nextSpellSound.TryGetValue(id, out float next) && Time.unscaledTime < next) return;
            AudioClip clip = Resources.Load<AudioClip>("Audio/NeutralMobs/spells/" + (id == "ACad" ? "ACrd" : id));
            if (clip != null)
            {
                audioSource.PlayOneShot(clip, .7f);
                nextSpellSound[id] = Time.unscaledTime + (id == "Acan" ? 4f : .7f);
            }
        }

        public string Kind => archetype.id;

        /// <summary>
        /// Times the cleave clip so that its contact frame lands at the warning's activatesAt. For
        /// example, with contact at 0.5 s and a warning running from 10.0 to 11.0, speed becomes
        /// 0.5. If the clock is already 10.4 on arrival, the clip starts at 0.2 s. cleaveUntil then
        /// covers the 0.6 s still to wait plus the rest of the clip after contact.
        /// </summary>
        void SyncCleave(Obvera.Dedicated.DungeonHazardView warning, double clock)
        {
            if (cleavePose == null) return;
            if (dead) { cleaveId = null; cleaveUntil = 0f; return; }
            if (warning == null && cleaveId == null) return;
            AnimationState state = animator[cleavePose];
            // Clamping contact to at least 0.01 keeps the speed positive, and the 0.01 floor on
            // duration below keeps the division away from zero.
            float contact = Mathf.Clamp(archetype.cleaveContactTime, .01f, state.length);
            if (warning != null)
            {
                // A repeat of the same warning on a later Apply is ignored, so the clip is not
                // restarted.
                if (cleaveId == warning.id) return;
                cleaveId = warning.id;
                cleaveHitsAt = warning.activatesAt;
                double duration = Math.Max(.01, warning.activatesAt - warning.startsAt);
                state.speed = contact / (float)duration;
                animator.Play(cleavePose);
                state.time = contact * Mathf.Clamp01((float)((clock - warning.startsAt) / duration));
                current = cleavePose;
                cleaveUntil = Time.time + (float)Math.Max(0, cleaveHitsAt - clock) + state.length - contact;
                return;
            }
            cleaveId = null;
            state.speed = 1f;
            // When the warning disappears before its hit time, the cleave is cancelled. Otherwise
            // the clip jumps to contact plus the time since the hit and plays at normal speed to
            // its end.
            if (clock < cleaveHitsAt - .01)
            {
                cleaveUntil = 0;
                return;
            }
            state.time = Mathf.Clamp(contact + (float)(clock - cleaveHitsAt), contact, state.length);
            cleaveUntil = Time.time + state.length - state.time;
        }

        /// <summary>
        /// The order of steps matters. The shot counter is compared before it is stored, and every
        /// death branch runs before dead is updated, so the death sound, the model swap and the
        /// death animation happen only on the change from alive to dead. Only the sound also needs
        /// an earlier state, so a mob already dead when first seen is swapped silently.
        /// </summary>
        public void Apply(MobState state, Obvera.Dedicated.DungeonHazardView cleave = null, double clock = 0)
        {
            if (shotSequence >= 0 && state.shotSequence > shotSequence)
                world.MobArrow(transform.position + Vector3.up * 1.4f, state, archetype);
            shotSequence = state.shotSequence;
            // The server sends only x and z, so the height comes from the world's terrain.
            destination = new Vector3(state.x, world.Height(state.x, state.z), state.z);
            rotation = Quaternion.Euler(0f, state.yaw, 0f);
            moving = state.moving;
            if (!dead && state.health <= 0 && attackSequence >= 0 && archetype.deathSound != null) audioSource.PlayOneShot(archetype.deathSound);
            if (!dead && state.health <= 0 && archetype.deathModel != null)
            {
                // The death model copies the living model's local scale and rotation. The animator
                // is then taken from the death model, and when it has no "Death" clip, death
                // becomes null and no death pose plays.
                GameObject ghost = Instantiate(archetype.deathModel, transform);
                ghost.transform.localScale = livingModel.transform.localScale;
                ghost.transform.localRotation = livingModel.transform.localRotation;
                livingModel.SetActive(false); Destroy(livingModel); livingModel = ghost;
                animator = ghost.GetComponentInChildren<Animation>();
                if (animator != null)
                {
                    animator.enabled = true; animator.playAutomatically = false; animator.cullingType = AnimationCullingType.AlwaysAnimate;
                    death = animator.GetClip("Death") == null ? null : "Death";
                    if (death != null) animator[death].wrapMode = WrapMode.ClampForever;
                }
            }
            if (!dead && state.health <= 0 && animator != null && death != null)
            {
                // Resets the death clip to time 0 and speed 1 so it always plays from the start.
                animator.Stop(); animator[death].time = 0; animator[death].speed = 1;
                animator.Play(death); current = death;
                attackUntil = 0;
            }
            dead = state.health <= 0;
            // Runs after dead is updated, so a mob that has just died drops any cleave in
            // progress.
            SyncCleave(cleave, clock);
            if (attackSequence >= 0 && state.attackSequence > attackSequence && !dead && Time.unscaledTime >= nextVoice && archetype.attackSounds.Length > 0)
            {
                audioSource.PlayOneShot(archetype.attackSounds[UnityEngine.Random.Range(0, archetype.attackSounds.Length)]);
                nextVoice = Time.unscaledTime + 4f;
            }
            // Skipped while a cleave warning is active. The clip is picked by counter modulo the
            // clip count, so with two attack clips a counter of 5 gives attacks[1]. A non-null
            // attack means the list holds at least one clip.
            if (animator != null && attack != null && attackSequence >= 0 && state.attackSequence > attackSequence && !dead && cleaveId == null)
            {
                cleaveUntil = 0;
                attack = attacks[state.attackSequence % attacks.Count];
                animator[attack].time = 0;
                animator.CrossFade(attack, .07f);
                current = attack;
                attackUntil = Time.time + Mathf.Min(1.2f, animator[attack].length);
            }
            attackSequence = state.attackSequence;
        }

        void Update()
        {
            // The easing does not depend on frame rate: each frame closes 1 − e^(−16·dt) of the
            // gap. At 60 fps that is about 23% of the remaining distance.
            transform.position = Vector3.Lerp(transform.position, destination, 1f - Mathf.Exp(-16f * Time.deltaTime));
            transform.rotation = Quaternion.Slerp(transform.rotation, rotation, 1f - Mathf.Exp(-14f * Time.deltaTime));
            bool casting = cleaveId != null || Time.time < cleaveUntil;
            // Pose priority runs death, cleave, spell, attack, walk, then idle. CrossFade is
            // called only when the chosen pose changes.
            string pose = dead ? death : casting ? cleavePose : Time.time < spellUntil ? spellPose
                : Time.time < attackUntil && attack != null ? attack : moving && walk != null ? walk : idle;
            if (animator != null && pose != null && pose != current)
            {
                animator.CrossFade(pose, .1f);
                current = pose;
            }
        }

        public void Selected()
        {
            // Shares the nextVoice gate with attack voices but sets it only 2 s ahead.
            if (!dead && archetype.selectionSounds.Length > 0 && Time.unscaledTime >= nextVoice)
            {
                audioSource.PlayOneShot(archetype.selectionSounds[UnityEngine.Random.Range(0, archetype.selectionSounds.Length)]);
                nextVoice = Time.unscaledTime + 2f;
            }
        }

        public void Impact()
        {
            // Impact sounds have no cooldown, so every call plays one.
            if (archetype.impactSounds.Length > 0) audioSource.PlayOneShot(archetype.impactSounds[UnityEngine.Random.Range(0, archetype.impactSounds.Length)], .7f);
        }
    }

    [Serializable]
    internal sealed class PlayerTradeIntent
    {
        /// <summary>
        /// Each new trade intent gets its own requestId when it is created.
        /// </summary>
        public string type, tradeId, target, instanceId, requestId = Guid.NewGuid().ToString("N");
        public int revision;
        public long count, gold;
    }

    [Serializable]
    public sealed class WorkState
    {
        public string id, name, station, offerStation, skin;
        public int wood, capacity, bundleSize, bundleGold, harvested, bundles;
        public bool inZone, dayAvailable, busy;
        public int level, maxLevel, woodPerHit, bundlesForNextLevel;
    }

    [Serializable]
    internal sealed class PromoIntent
    {
        public string code;
        public string type = "promo_redeem";
    }

    [Serializable]
    public class NpcState
    {
        public string id, name, model, state, homeId, questMarker;
        public float x, z, yaw;
        public bool hidden, moving, canTalk, merchant;
    }

    [Serializable]
    public class QuestInfo
    {
        public string id, title, description, endNpc;
        public int version, rewardExperience, rewardGold;
        public bool completed, ready, tracked;
        public bool requireTracking, trackingDone;
        public QuestObjectiveInfo[] objectives;
    }

    [Serializable]
    public class QuestObjectiveInfo { public string id, text, type, target; public int count, required; }

    [Serializable]
    public class QuestOfferInfo
    {
        public string id, title, description, action;
        public int rewardExperience, rewardGold;
    }

    [Serializable]
    public class QuestRoutePoint { public float x, z; }

    [Serializable] internal class QuestCommand { public string type, questId, target, station; }

    /// <summary>Client-side classification of a selectable object; Tint gives its selection colour by kind.</summary>
    public sealed class SelectableEntity : MonoBehaviour
    {
        public Obvera.Dedicated.HeroEffect[] Effects;
        public string Id, DisplayName;
        public TargetKind Kind;
        public int Health, MaxHealth, Mana, MaxMana;
        public bool InfiniteHealth, CanTalk, Merchant, CanTake;
        public float Radius = .85f;
        /// <summary>
        /// Enemies and monsters get red, players (allies) green, and every other kind gold.
        /// </summary>
        public Color Tint => Kind == TargetKind.Enemy || Kind == TargetKind.Monster ? new Color(1, .25f, .16f)
            : Kind == TargetKind.Player ? new Color(.3f, 1, .4f) : new Color(1, .8f, .2f);
    }

    [Serializable]
    internal sealed class TradeIntent
    {
        public string type, target, tradeId, quote, itemId, instanceId;
    }

    [Serializable]
    public class TrainingState { public Obvera.Dedicated.HeroEffect[] effects; public string id, name; public float x, z; public bool infiniteHealth; public int spawn; public float yaw = 225f; public long hits; }

    [Serializable]
    public class TrainingHit { public string attacker, target, impactKind; public int damage; public long tick; }

    [Serializable] internal class AttackIntent { public string type = "attack"; public string target; }

    public sealed class TrainingTarget : MonoBehaviour
    {
        /// <summary>
        /// Starts at -1 so the first clip chosen never counts as a repeat.
        /// </summary>
        int previous = -1;
        public string Id, Title;
        public GameObject Model;
        AudioClip[] impacts;
        UnityEngine.AudioSource impact;
        public int Damage;
        /// <summary>
        /// Starts far in the past so the wobble stays off until the first hit.
        /// </summary>
        public float HitAt = -100;
        Quaternion rest;
        /// <summary>
        /// Model must be set before this call, because its current local rotation is stored as the
        /// rest pose.
        /// </summary>
        public void Initialize(string id, string title)
        {
            Id = id; Title = title; rest = Model.transform.localRotation;
            impact = gameObject.AddComponent<UnityEngine.AudioSource>();
            impact.playOnAwake = false; impact.spatialBlend = 1f; impact.volume = .85f;
            ClientSound.Bind(impact, ClientSound.Channel.Effects);
            impact.rolloffMode = AudioRolloffMode.Linear; impact.minDistance = 12f; impact.maxDistance = 80f;
            impact.dopplerLevel = 0; impact.priority = 96;
            impacts = Resources.LoadAll<AudioClip>("Audio/Combat/PeasantHit");
        }
        /// <summary>
        /// Damage and HitAt are updated even when no sound plays, so the wobble still runs. A clip
        /// that matches the previous one is swapped for the next, which with a single clip wraps
        /// back to the same one.
        /// </summary>
        public void Hit(int damage, bool playSound = true)
        {
            Damage = damage;
            HitAt = Time.unscaledTime;
            if (!playSound || impacts.Length == 0) return;
            int index = UnityEngine.Random.Range(0, impacts.Length);
            if (index == previous) index = (index + 1) % impacts.Length;
            previous = index;
            impact.pitch = UnityEngine.Random.Range(.97f, 1.03f);
            impact.PlayOneShot(impacts[index]);
        }
        void Update()
        {
            float elapsed = Time.unscaledTime - HitAt;
            // A 5-degree sine wobble around local Z at 35 rad/s, fading linearly to zero over 0.35
            // s. At 0.1 s, sin(3.5) ≈ −0.35 gives about −1.25 degrees. It runs on unscaled time,
            // so a time scale of zero does not stop it.
            Model.transform.localRotation = rest * Quaternion.Euler(0f, 0f, elapsed < .35f ? Mathf.Sin(elapsed * 35f) * 5f * (1f - elapsed / .35f) : 0f);
        }
    }

    [Serializable]
    public class Obstacle { public string kind; public float x, z, radius, depth; }
    [Serializable]
    public class WorldConfig { public float limit; public Obstacle[] obstacles; }

    [Serializable]
    public class CharacterStats
    {
        public string classId, category;
        public int endurance, intellect, agility, freePoints, healthRegen, manaRegen;
        public float attackRange, attackInterval, attackWindup, attackSpeed, attackSpeedBonus, attackAnimationSpeed;
        public int level, health, maxHealth, mana, maxMana, strength;
        public int experience, experienceIntoLevel, experienceForNextLevel, experienceToNextLevel;
        public int maxLevel;
        public float damageMin, damageMax, armor, evasion, moveSpeed;
    }

    [Serializable]
    public class PlayerState { public string harvestNode; public float harvestElapsed; public bool pk, aggressor, protectedReturn, invisible; public string castSkill; public int castSequence; public Obvera.Dedicated.HeroEffect[] effects; public string id, name, skin, profession; public int wood, attackSequence; public float x, z, yaw, respawnIn; public bool moving; public CharacterStats stats; }

    [Serializable] internal class PongMessage { public int pingId; public bool report; }

    [Serializable] internal class AuthMessage {
        public string type = "auth";
        public string name, password, world, characterName, email, repeatPassword;
        public bool register, splitState = true, separateMiniCatalog = true, pingHistory = true;
        /// <summary>
        /// Application.version is read when the message is created, and the three boolean options
        /// default to true.
        /// </summary>
        public string version = Application.version;
    }

    [Serializable] internal class MoveMessage { public string type = "move"; public int moveId; public float x, z; }
}
