/*
 * Drives one networked villager's visible body from server PlayerState snapshots. Apply takes each
 * snapshot, swaps the model when the skin or carry state changes, and turns rising castSequence
 * and attackSequence counters into one-shot attack, weapon-draw or skill poses. Update eases
 * position and facing toward the latest target and picks one clip per frame by priority. While
 * gathering, LateUpdate lays a procedural chest bend and two-bone arm reach over the animated
 * pose, and the next Update restores those rotations first so the overlay never builds up.
 * InitializePlayer or Initialize must run before Apply, which relies on world and poseBones.
 */
using System;
using UnityEngine;
using Obvera.Dedicated;
namespace Obvera {
public class VillagerActor : MonoBehaviour {
    public float LabelHeight { get; private set; } = 3f;
    /// <summary>
    /// skinId starts as "citizen", the only skin that uses the shared villager prefab when not
    /// carrying; carrying mirrors IsCarrying for the last snapshot.
    /// </summary>
    GameObject visual; CharacterSkin activeSkin; string skinId = "citizen"; bool carrying;
    RangedWeaponVisual rangedWeapon; AudioSource drawAudio; CharacterContactShadow contactShadow; HeroGhost ghost; string spell, skillPose; float spellUntil; AudioSource attackAudio;
    /// <summary>
    /// Both sequences start at -1, so the first snapshot only records the server counters and plays
    /// nothing; each later increase plays one pose.
    /// </summary>
    bool defending; int castSequence = -1, attackSequence = -1;
    public bool IsLocal { get; private set; }
    OnlineWorld world;
    /// <summary>
    /// Clip names found by BindModel; any may stay null when the model lacks a matching clip, and
    /// current is the clip last cross-faded to.
    /// </summary>
    Animation animationPlayer; string idle, walk, attack, death, current; bool dead; float attackUntil;
    public string PlayerName { get; private set; }
    public string SkinId { get { return skinId; } }
    Vector3 target; Quaternion facing; bool moving;
    /// <summary>
    /// Every bone's local transform at bind time, used to snap the body out of the clamped death
    /// pose on revival.
    /// </summary>
    Transform[] poseBones; Vector3[] restPositions, restScales; Quaternion[] restRotations;
    QuestCrop gatherNode; Transform gatherChest, gatherUpperArm, gatherForearm, gatherHand;
    Quaternion chestBeforeGather, upperBeforeGather, forearmBeforeGather; AudioSource gatherAudio;
    /// <summary>
    /// gatherElapsed is the server harvest time from the last snapshot and gatherReceivedAt the
    /// unscaled local time it arrived, so LateUpdate can extrapolate between snapshots.
    /// </summary>
    float gatherElapsed, gatherReceivedAt; bool gatherPoseApplied;
    /// <summary>
    /// Uses the skin model for any non-citizen skin, or for a carrying player whose skin has a
    /// carry model; otherwise it instantiates owner's villagerPrefab turned 90 degrees.
    /// </summary>
    public void InitializePlayer(OnlineWorld owner, PlayerState state, CharacterSkin skin) {
        activeSkin = skin;
        if (skin && skin.model) skinId = skin.id;
        carrying = IsCarrying(state);
        GameObject villager;
        if (skin && skin.model && (skinId != "citizen" || (carrying && skin.carryModel))) villager = CreateSkinModel();
        else {
            villager = UnityEngine.Object.Instantiate(owner.villagerPrefab, transform);
            villager.name = "Villager"; villager.transform.localRotation = Quaternion.Euler(0, 90, 0);
        }
        Initialize(owner, villager, state.name, state.id == owner.LocalId);
    }
    /// <summary>
    /// Only the local player gets the selection ring and PersonalLight.
    /// </summary>
    public void Initialize(OnlineWorld owner, GameObject model, string name, bool local) {
        world = owner; PlayerName = name; IsLocal = local;
        BindModel(model);
        if (local) { var ring = OnlineWorld.MakeRing("Selected", 0.72f, new Color(0.5f, 0.95f, 0.26f)); ring.transform.SetParent(transform, false); gameObject.AddComponent<PersonalLight>(); }
    }
    public void SetSkin(CharacterSkin skin) {
        activeSkin = skin;
        // activeSkin is replaced before the early return, so carry threshold and audio follow the
        // new skin even when no model swap happens (null skin, same id, or no model).
        if (!skin || skin.id == skinId || !skin.model) return;
        // carrying is cleared so CreateSkinModel picks the plain model; the next Apply recomputes
        // it and rebuilds if the player still carries.
        skinId = skin.id; carrying = false;
        BuildSkinModel();
    }
    void BuildSkinModel() {
        // Destroy is deferred to the end of the frame, so the old model is deactivated first to
        // keep it from showing beside the new one.
        if (visual) { visual.SetActive(false); Destroy(visual); }
        BindModel(CreateSkinModel());
    }
    /// <summary>
    /// With carryThreshold 5, a player with a profession and 5 wood carries, one with 4 wood does
    /// not, and an empty profession never carries.
    /// </summary>
    bool IsCarrying(PlayerState state) { return activeSkin && !string.IsNullOrEmpty(state.profession) && state.wood >= activeSkin.carryThreshold; }
    GameObject CreateSkinModel() {
        // Expects activeSkin and its model to be set; every caller reaches this only with such a
        // skin.
        GameObject model = UnityEngine.Object.Instantiate(carrying && activeSkin.carryModel ? activeSkin.carryModel : activeSkin.model, transform);
        model.transform.localScale = activeSkin.scale; model.transform.localRotation = Quaternion.Euler(0, activeSkin.yaw, 0);
        return model;
    }
    /// <summary>
    /// Rebinds all per-model state: the shadow and ghost components are created once and reused,
    /// while bone rest arrays, gather bones and clip names are rebuilt for the new model.
    /// </summary>
    void BindModel(GameObject model) {
        if (!contactShadow) { GameObject shadow = new GameObject("Контактная тень персонажа"); shadow.transform.SetParent(transform, false); contactShadow = shadow.AddComponent<CharacterContactShadow>(); }
        contactShadow.Configure(world, activeSkin);
        poseBones = model.GetComponentsInChildren<Transform>(true);
        restPositions = new Vector3[poseBones.Length]; restScales = new Vector3[poseBones.Length]; restRotations = new Quaternion[poseBones.Length];
        for (int i = 0; i < poseBones.Length; i++) { restPositions[i] = poseBones[i].localPosition; restScales[i] = poseBones[i].localScale; restRotations[i] = poseBones[i].localRotation; }
        BindGatherPose();
        if (!ghost) ghost = gameObject.AddComponent<HeroGhost>();
        ghost.Bind(model);
        visual = model; current = idle = walk = attack = death = spell = null; spellUntil = 0; attackUntil = 0;
        // Height starts at 2.6 and rises to the tallest mesh top above the actor root plus 0.5; a
        // renderer top 3.1 above the root gives 3.6.
        LabelHeight = 2.6f; foreach (Renderer r in model.GetComponentsInChildren<Renderer>())
            if (r is SkinnedMeshRenderer || r is MeshRenderer) LabelHeight = Mathf.Max(LabelHeight, r.bounds.max.y - transform.position.y + 0.5f);
        rangedWeapon = model.GetComponentInChildren<RangedWeaponVisual>();
        animationPlayer = model.GetComponentInChildren<Animation>();
        // All clips loop unless chosen otherwise. An exact "Stand" or "Stand 01" always takes
        // idle, the later one in clip order winning, while other "Stand 0" names only fill an
        // empty slot. The first Spell clip and the attack clip play once, and Death clamps forever
        // so the body stays on its last frame. If no Stand clip exists, the first clip becomes
        // idle. Stopping the player and turning off playAutomatically leaves every clip choice to
        // this class.
        if (animationPlayer) { animationPlayer.enabled = true;animationPlayer.cullingType = AnimationCullingType.AlwaysAnimate; animationPlayer.playAutomatically = false; animationPlayer.Stop(); foreach (AnimationState state in animationPlayer) { state.wrapMode = WrapMode.Loop; if (state.name.Equals("Stand", StringComparison.OrdinalIgnoreCase)) idle = state.name; else if (state.name == "Stand 01" || idle == null && state.name.StartsWith("Stand 0", StringComparison.OrdinalIgnoreCase)) idle = state.name; if (state.name.StartsWith("Spell", StringComparison.OrdinalIgnoreCase) && spell == null) { spell = state.name; state.wrapMode = WrapMode.Once; } if (state.name.Equals("Walk", StringComparison.OrdinalIgnoreCase)) walk = state.name; if (state.name.Equals("Death", StringComparison.OrdinalIgnoreCase)) { death = state.name; state.wrapMode = WrapMode.ClampForever; } if (state.name == "Attack" || state.name == "Attack 01" || (attack == null && (state.name.StartsWith("Attack", StringComparison.OrdinalIgnoreCase) || state.name.Equals("Spell Attack", StringComparison.OrdinalIgnoreCase)))) { attack = state.name; state.wrapMode = WrapMode.Once; } } if (idle == null) foreach (AnimationState state in animationPlayer) { idle = state.name; break; } if (idle != null) { animationPlayer.Play(idle); current = idle; } }
    }
    /// <summary>
    /// Order matters: the cast check runs before castSequence is stored, the carry rebuild before
    /// the death check resets clips, and ApplyGather after moving is updated because it reads
    /// moving.
    /// </summary>
    public void Apply(PlayerState state) {
        if (contactShadow) contactShadow.SetHidden(state.invisible);
        if (ghost) ghost.SetHidden(state.invisible);
        // A sniper, bleed or light cast with a ranged weapon becomes a weapon draw held for the
        // larger of castSeconds plus 1 and the attack interval; castSeconds 0.5 with interval 2
        // gives 2. Any other cast plays the skin's skill pose.
        if (castSequence >= 0 && state.castSequence > castSequence && animationPlayer) { HeroSkill cast=world.HeroSkillDefinition(state.castSkill); if (rangedWeapon && (cast?.kind == "sniper" || cast?.kind == "bleed" || cast?.kind == "light")) { rangedWeapon.Begin(cast.castSeconds,Mathf.Max(cast.castSeconds + 1, state.stats.attackInterval)); PlayWeaponDraw(); current = rangedWeapon.attackClip; spellUntil=attackUntil=0; } else PlaySkillPose(cast?.kind); }
        castSequence = state.castSequence;
        // Only the footman skin defends, and only while an active effect's skill kind is armor;
        // Update then uses the Defend clips if the model has them.
        defending = skinId == "footman" && state.effects != null && Array.Exists(state.effects, effect => world.HeroSkillDefinition(effect.id)?.kind == "armor");
        bool wasCarrying = carrying; carrying = IsCarrying(state);
        if (wasCarrying != carrying && activeSkin && activeSkin.carryModel) BuildSkinModel();
        bool wasDead = dead;
        dead = state.stats != null && state.stats.health <= 0;
        // Moving or dying cancels any pending ranged draw and its draw sound.
        if (rangedWeapon && (dead || state.moving)) { rangedWeapon.Cancel(); StopWeaponDraw(); }
        // On revival the clamped death clip is stopped and rest transforms restored, and
        // attackSequence adopts the current counter so attacks counted while dead do not replay.
        if (wasDead && !dead) {
            if (animationPlayer) animationPlayer.Stop();
            for (int i = 0; i < poseBones.Length; i++) { poseBones[i].localPosition = restPositions[i]; poseBones[i].localRotation = restRotations[i]; poseBones[i].localScale = restScales[i]; }
            current = null; attackUntil = 0; attackSequence = state.attackSequence;
            if (animationPlayer && idle != null) { animationPlayer[idle].time = 0; animationPlayer.Play(idle); animationPlayer.Sample(); current = idle; }
        }
        target = new Vector3(state.x, world.Height(state.x, state.z), state.z);
        // Jumps straight to the target when more than 15 units away; smaller gaps are smoothed in
        // Update.
        if (Vector3.Distance(transform.position, target) > 15f) transform.position = target;
        facing = Quaternion.Euler(0, state.yaw, 0); moving = state.moving;
        ApplyGather(state);
        if (attackSequence >= 0 && state.attackSequence > attackSequence && animationPlayer && attack != null) {
            spellUntil = 0;
            if (rangedWeapon) {
                HeroClass combatClass=world.HeroClassForSkin(skinId);
                // Windup comes from the snapshot's attackWindup if positive, else the class
                // windup, else the weapon's releaseTime.
                rangedWeapon.Begin(state.stats.attackWindup>0?state.stats.attackWindup:combatClass?.windup??rangedWeapon.releaseTime, state.stats.attackInterval);
                PlayWeaponDraw();
                current = rangedWeapon.attackClip;
            } else {
                // The attack lasts the clip length capped at 1.1 s divided by the speed (at least
                // 0.1); a 1.5 s clip at speed 2 holds for 0.55 s.
                animationPlayer[attack].speed = Mathf.Max(0.1f, state.stats.attackAnimationSpeed); animationPlayer[attack].time = 0; animationPlayer.CrossFade(attack, 0.08f); current = attack; attackUntil = Time.time + Mathf.Min(animationPlayer[attack].length, 1.1f) / Mathf.Max(0.1f, state.stats.attackAnimationSpeed);
                WeaponAudioProfile weaponAudio=activeSkin?activeSkin.weaponAudio:null;
                // A skin with a weapon audio profile plays its swing set; otherwise the skin's
                // single attack sound is used.
                if(weaponAudio)weaponAudio.Play(weaponAudio.swing,transform.position,weaponAudio.swingVolume);else PlayAttackSound(activeSkin?activeSkin.attackSound:null,transform.position);
            }
        }
        attackSequence = state.attackSequence;
    }
    public Vector3 ReleaseProjectile(Vector3 aim) {
        // Turns toward the aim point on the horizontal plane, skipping the turn when the aim is
        // almost on top of the actor.
        StopWeaponDraw(); Vector3 aiming = aim - transform.position; aiming.y = 0; if (aiming.sqrMagnitude > 0.001f) { facing = Quaternion.LookRotation(aiming); transform.rotation = facing; }
        // Without a ranged weapon the projectile starts at the actor's position.
        if (!rangedWeapon) return transform.position;
        Vector3 origin = rangedWeapon.Release(); current = rangedWeapon.attackClip; spellUntil=attackUntil=0;
        WeaponAudioProfile weaponAudio=activeSkin?activeSkin.weaponAudio:null;
        if(weaponAudio)weaponAudio.Play(weaponAudio.launch,origin,weaponAudio.launchVolume);else PlayAttackSound(rangedWeapon.launchSound,origin);
        return origin;
    }
    /// <summary>
    /// Stopping also destroys the source's GameObject, so each draw starts on a fresh source.
    /// </summary>
    void StopWeaponDraw(){ if (drawAudio) { drawAudio.Stop(); Destroy(drawAudio.gameObject); drawAudio = null; } }
    void PlayWeaponDraw(){ StopWeaponDraw(); WeaponAudioProfile weaponAudio=activeSkin?activeSkin.weaponAudio:null; if(weaponAudio)drawAudio=weaponAudio.Play(weaponAudio.draw,WeaponPosition,weaponAudio.drawVolume); }
    /// <summary>
    /// Returns false when there is no profile or no clip, so the caller can play another sound;
    /// wood hits fall back to normal hits when woodHit is empty.
    /// </summary>
    public bool PlayWeaponImpact(Vector3 at,bool wood){ WeaponAudioProfile weaponAudio=activeSkin?activeSkin.weaponAudio:null; if(!weaponAudio)return false; AudioClip[] clips=wood&&weaponAudio.woodHit.Length>0?weaponAudio.woodHit:weaponAudio.hit; if(clips.Length==0)return false; weaponAudio.Play(clips,at,weaponAudio.hitVolume); return true; }
    public Vector3 WeaponPosition { get { return rangedWeapon ? rangedWeapon.MuzzlePosition : transform.position; } }
    /// <summary>
    /// onlyIfIdle skips while an earlier skill pose is still running. The clip is the skin's pose
    /// for this kind, else the first Spell clip, else the attack clip.
    /// </summary>
    public void PlaySkillPose(string kind, bool onlyIfIdle = false) {
        if (!animationPlayer || dead || onlyIfIdle && Time.time < spellUntil) return;
        HeroSkillPose pose=activeSkin?.skillPoses==null?null:Array.Find(activeSkin.skillPoses,p=>p.kind==kind);
        string clip=pose?.clip??spell??attack; if(clip==null||animationPlayer[clip]==null)return;
        if (rangedWeapon) rangedWeapon.Cancel();
        skillPose=clip;
        // spellUntil is length over speed; a 1.2 s clip at speed 2 holds the pose for 0.6 s.
        AnimationState state=animationPlayer[clip]; state.speed=pose?.speed??1; state.time=0; state.wrapMode=WrapMode.Once; animationPlayer.Play(clip); animationPlayer.Sample(); current=clip; attackUntil=0; spellUntil=Time.time+state.length/state.speed;
    }
    void PlayAttackSound(AudioClip clip, Vector3 position) {
        if (!clip) return;
        // With a ranged weapon the clip plays once at the given point, the launch origin; melee
        // reuses one 3D source on the actor.
        if (rangedWeapon) {
            AudioSource.PlayClipAtPoint(clip, position, 0.6f * ClientSound.Effects);
            return;
        }
        if (!attackAudio) { attackAudio = gameObject.AddComponent<AudioSource>(); attackAudio.playOnAwake = false; attackAudio.spatialBlend=1; attackAudio.minDistance=6; attackAudio.maxDistance=50; ClientSound.Bind(attackAudio, ClientSound.Channel.Effects); }
        attackAudio.PlayOneShot(clip, 0.6f);
    }
    void Update() {
        // Undoes last frame's gather overlay so the bones start from their animated rotations.
        RestoreGatherPose();
        // Exponential easing that does not depend on frame rate; at 60 fps each frame closes about
        // 23% of the remaining gap.
        transform.position = Vector3.Lerp(transform.position, target, 1 - Mathf.Exp(-16 * Time.deltaTime));
        // Dead bodies keep their last rotation.
        if (!dead) transform.rotation = Quaternion.Slerp(transform.rotation, facing, 1 - Mathf.Exp(-14 * Time.deltaTime));
        string idleClip = carrying && activeSkin && !string.IsNullOrEmpty(activeSkin.carryIdle) && animationPlayer && animationPlayer[activeSkin.carryIdle] != null ? activeSkin.carryIdle : idle;
        string walkClip = carrying && activeSkin && !string.IsNullOrEmpty(activeSkin.carryWalk) && animationPlayer && animationPlayer[activeSkin.carryWalk] != null ? activeSkin.carryWalk : walk;
        if (defending && animationPlayer) { if (animationPlayer["Stand Defend"] != null) idleClip = "Stand Defend"; if (animationPlayer["Walk Defend"] != null) walkClip = "Walk Defend"; }
        // Priority: death, walking, active ranged draw, skill pose, attack, then idle.
        string clip = dead && death != null ? death : moving && walkClip != null ? walkClip : rangedWeapon && rangedWeapon.Active ? rangedWeapon.attackClip : Time.time < spellUntil ? skillPose : Time.time < attackUntil && attack != null ? attack : idleClip;
        // Loop and speed 1 are reset because PlaySkillPose may have set Once and another speed on
        // the same clip; a stopped looping clip is restarted, but not while a skill pose timer
        // runs.
        if (animationPlayer && clip != null && (clip == idleClip || clip == walkClip) && Time.time >= spellUntil) { animationPlayer[clip].wrapMode = WrapMode.Loop; animationPlayer[clip].speed = 1; if (!animationPlayer.IsPlaying(clip)) { animationPlayer.CrossFade(clip, 0.13f); current = clip; } }
        if (animationPlayer && clip != null && clip != current) { animationPlayer.CrossFade(clip, 0.13f); current = clip; }
    }
    void BindGatherPose() {
        // Bones match by trimmed name; a missing bone stays null and LateUpdate then skips the
        // pose.
        Transform Bone(string name) { return Array.Find(poseBones, bone => bone.name.Trim() == name); }
        // Writes saved rotations back to the old model's bones before the references are replaced.
        RestoreGatherPose();
        gatherChest = Bone("Bone_Chest"); gatherUpperArm = Bone("Bone_Arm1_R"); gatherForearm = Bone("Bone_Arm2_R"); gatherHand = Bone("Hand Right Ref");
    }
    void ApplyGather(PlayerState state) {
        if (dead || moving || string.IsNullOrEmpty(state.harvestNode)) { StopGather(); return; }
        // Restarts when there is no node, the node changed, or server time fell more than 0.25 s
        // below the last value, marking a new stroke; last 2.8 and now 0.1 restarts.
        if (!gatherNode || gatherNode.nodeId != state.harvestNode || state.harvestElapsed + 0.25f < gatherElapsed) {
            StopGather(); gatherNode = QuestCrop.Find(state.harvestNode);
            if (gatherNode) { if (rangedWeapon) rangedWeapon.Cancel(); StopWeaponDraw(); attackUntil = spellUntil = 0; PlayGatherAudio(state.harvestElapsed); }
        }
        gatherElapsed = state.harvestElapsed; gatherReceivedAt = Time.unscaledTime;
    }
    void PlayGatherAudio(float elapsed) {
        if (!gatherNode.gatherSound || gatherNode.gatherVolume <= 0) return;
        // The local player's loop is mostly 2D (spatialBlend 0.2), while others are fully
        // positional.
        if (!gatherAudio) { gatherAudio = gameObject.AddComponent<AudioSource>(); gatherAudio.playOnAwake = false; gatherAudio.loop = true; gatherAudio.spatialBlend = IsLocal ? 0.2f : 1; gatherAudio.minDistance = 10; gatherAudio.maxDistance = 30; }
        // Starts at elapsed modulo clip length so audio matches the stroke; elapsed 5 with a 2 s
        // clip starts at 1 s.
        gatherAudio.clip = gatherNode.gatherSound; gatherAudio.volume = gatherNode.gatherVolume * ClientSound.Effects; gatherAudio.time = elapsed % gatherAudio.clip.length; gatherAudio.Play();
    }
    void StopGather() { gatherNode = null; if (gatherAudio && gatherAudio.isPlaying) gatherAudio.Stop(); }
    void RestoreGatherPose() {
        if (!gatherPoseApplied) return;
        gatherPoseApplied = false;
        if (gatherChest) gatherChest.localRotation = chestBeforeGather;
        if (gatherUpperArm) gatherUpperArm.localRotation = upperBeforeGather;
        if (gatherForearm) gatherForearm.localRotation = forearmBeforeGather;
    }
    void LateUpdate() {
        if (!gatherNode) return;
        if (gatherAudio) gatherAudio.volume = gatherNode.gatherVolume * ClientSound.Effects;
        // Age is extrapolated from the last snapshot, and a stroke ends at 3 s.
        float age = gatherElapsed + (Time.unscaledTime - gatherReceivedAt), remaining = 3 - age;
        if (remaining <= 0) { StopGather(); return; }
        if (!gatherChest || !gatherUpperArm || !gatherForearm || !gatherHand) return;
        Vector3 lookAt = gatherNode.transform.position - transform.position; lookAt.y = 0; lookAt = lookAt.sqrMagnitude > 0.0001f ? lookAt.normalized : transform.forward;
        // blend eases in over the first 0.18 s and out over the last 0.16 s; stroke is a
        // one-second cosine that reaches 1 at age 0.32 and every second after.
        float blend = Mathf.SmoothStep(0, 1, Mathf.Min(age / 0.18f, remaining / 0.16f)), stroke = (1 + Mathf.Cos(Mathf.PI * 2 * (age - 0.32f))) * 0.5f;
        // Rotations are saved after animation wrote them and before the overlay, so the next
        // Update can restore them.
        chestBeforeGather = gatherChest.localRotation; upperBeforeGather = gatherUpperArm.localRotation; forearmBeforeGather = gatherForearm.localRotation; gatherPoseApplied = true;
        // Tilts the chest about the actor's right axis by 6 to 17 degrees, scaled by blend.
        gatherChest.rotation = Quaternion.AngleAxis(Mathf.Lerp(6, 17, stroke) * blend, transform.right) * gatherChest.rotation;
        Vector3 high = transform.position + lookAt * 0.34f + transform.right * 0.1f, stem = gatherNode.transform.position - lookAt * 0.28f;
        // Hand height sits 0.54 below the shoulder when stroke is 0 and 0.22 below when stroke is
        // 1.
        Vector3 handTarget = Vector3.Lerp(high, stem, stroke); handTarget.y = gatherUpperArm.position.y - Mathf.Lerp(0.54f, 0.22f, stroke);
        ReachWithArm(handTarget, blend);
    }
    void ReachWithArm(Vector3 handTarget, float blend) {
        // Two-bone reach using the law of cosines; degenerate bone lengths abort.
        Vector3 shoulder = gatherUpperArm.position; float upper = Vector3.Distance(shoulder, gatherForearm.position), lower = Vector3.Distance(gatherForearm.position, gatherHand.position); if (upper < .01f || lower < .01f) return;
        Vector3 along = (handTarget - shoulder).normalized; if (along.sqrMagnitude < .01f) return;
        // Reach is clamped just inside the arm's limits, and elbowAlong is the elbow's distance along
        // the reach direction; upper 0.3, lower 0.3, reach 0.4 gives 0.2, with the elbow 0.224 off
        // that line.
        float reachable = Mathf.Clamp(Vector3.Distance(handTarget, shoulder), Mathf.Abs(upper - lower) + .005f, upper + lower - .005f), elbowAlong = (upper*upper-lower*lower+reachable*reachable)/(2*reachable);
        // The bend plane leans toward the actor's right and downward.
        Vector3 side = Vector3.ProjectOnPlane(transform.right + Vector3.down * .7f, along).normalized;
        Vector3 elbow = shoulder + along*elbowAlong + side * Mathf.Sqrt(Mathf.Max(0, upper*upper-elbowAlong*elbowAlong));
        gatherUpperArm.rotation = TurnBone(gatherUpperArm.rotation, gatherForearm.position - shoulder, elbow - shoulder, blend);
        gatherForearm.rotation = TurnBone(gatherForearm.rotation, gatherHand.position - gatherForearm.position, shoulder + along * reachable - gatherForearm.position, blend);
    }
    /// <summary>
    /// Blend 0 keeps the animated rotation and 1 points the bone fully from one direction to the
    /// other.
    /// </summary>
    static Quaternion TurnBone(Quaternion rotation, Vector3 from, Vector3 to, float blend) { return Quaternion.Slerp(rotation, Quaternion.FromToRotation(from, to) * rotation, blend); }
    /// <summary>
    /// Leaves bones unposed and the gather loop silent when the actor is disabled.
    /// </summary>
    void OnDisable() { RestoreGatherPose(); StopGather(); }
}
}
