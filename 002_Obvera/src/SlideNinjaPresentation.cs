/*
 * Turns each server snapshot passed to Apply into scene objects: one Visual per actor id and one
 * Effect per effect id, created the first time an id appears, updated while it is listed, and
 * released once a snapshot no longer lists it. Apply stores a target pose with the time it
 * arrived, and Update moves every actor toward that target each frame. Apply must run first,
 * because it also stores the world that Position needs for ground height. Thaw effects spawn no
 * objects; they are merged into one tiled ground mesh that is rebuilt only when the set of thawed
 * cells changes. Mouse picking tests the ray against renderer bounds of actors, death markers and
 * drops, cut off at the ground hit.
 */
using System;
using System.Collections.Generic;
using Obvera.Dedicated;
using UnityEngine;
using UnityEngine.Rendering;

namespace Obvera
{
    public sealed class SlideNinjaPresentation : MiniGamePresentation
    {
        /// <summary>
        /// Scene objects and tween state for one actor. FromPosition/FromRotation and
        /// Target/Rotation are the two ends of the current tween. ReceivedAt and RotationInterval
        /// time that tween, and SnapshotAt keeps the previous snapshot's server time so the next
        /// interval can be measured.
        /// </summary>
        sealed class Visual
        {
            public GameObject Root, Model, Roots, Aura, DeathCircle;
            public Animation Animation;
            public string Pose;
            public Renderer[] TargetRenderers, MarkerRenderers;
            public Transform GruntShadow;
            public Vector3 Target, FromPosition;
            public Quaternion Rotation, FromRotation;
            public bool Ninja, Dead;
            public int CastSequence, Revives;
            public float CastEnd, ReceivedAt, RotationInterval;
            public double SnapshotAt;
            /// <summary>
            /// Filled from the Animation's states when the visual is built, and extended by Play's
            /// prefix lookup; the case-insensitive comparer lets "death" match "Death".
            /// </summary>
            public readonly Dictionary<string, AnimationState> Clips = new Dictionary<string, AnimationState>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Drop is true only for item drops, which are the only effects that are pickable and
        /// repositioned; Item keeps the drop's kind so that a change of kind rebuilds it.
        /// </summary>
        sealed class Effect
        {
            public GameObject Root;
            public bool Drop;
            public string Item;
            public Renderer[] TargetRenderers;
        }
        public GameObject deathCirclePrefab;
        /// <summary>
        /// Radius of the ring drawn around the selected shop, and of its editor gizmo.
        /// </summary>
        [Min(0.1f)] public float shopSelectionRadius = 3.5f;
        MiniGameLayout layout;
        OnlineWorld world;
        readonly Dictionary<string, Visual> actors = new Dictionary<string, Visual>();
        readonly Dictionary<string, Effect> effects = new Dictionary<string, Effect>();
        /// <summary>
        /// Non-ninja visuals that leave the snapshot are hidden and kept here, up to 64, and Create
        /// pops them before building a new model.
        /// </summary>
        readonly Stack<Visual> wolfPool = new Stack<Visual>();
        /// <summary>
        /// present and removed are scratch collections shared by the actor pass and the effect pass
        /// in Apply, so each pass clears them before it uses them.
        /// </summary>
        readonly HashSet<string> present = new HashSet<string>();
        readonly List<string> removed = new List<string>();
        /// <summary>
        /// Indexed by playerSlot after clamping, so any slot past the end uses the last color.
        /// </summary>
        static readonly Color32[] playerColors =
        {
            new Color32(255,3,3,255), new Color32(0,66,255,255), new Color32(28,230,185,255), new Color32(84,0,129,255), new Color32(255,252,1,255)
        };
        string localId, selectedShop;
        AudioSource music;
        LineRenderer localRing, shopRing;
        int round;
        GameObject dropChest, dropTome;
        Material thawMaterial;
        /// <summary>
        /// Set once the music has been started or delayed, so later snapshots never restart it.
        /// </summary>
        bool musicScheduled;
        Sprite gruntShadowSprite;
        Mesh rockSurface;
        /// <summary>
        /// Lays a sprite flat on the ground; it is reapplied every frame because the shadow is
        /// parented to a model that turns.
        /// </summary>
        static readonly Quaternion groundRotation = Quaternion.Euler(90, 0, 0);
        public override bool HandlePointer(OnlineWorld owner, Vector2 screen) { return owner.SlideMoveFromScreen(screen); }
        public override void HandleInput(OnlineWorld owner) { owner.UpdateSlideInput(); }
        public override void DrawHud(OnlineWorld owner, float width, float height) { owner.DrawSlideHud(width, height); }
        /// <summary>
        /// Returns false until the local actor's visual exists.
        /// </summary>
        public override bool LocalPosition(out Vector3 position)
        {
            if (localId != null && actors.TryGetValue(localId, out Visual local)) { position = local.Root.transform.position; return true; }
            position = Vector3.zero; return false;
        }
        /// <summary>
        /// Half the edge of one thaw grid cell; UpdateThawedTerrain uses twice this value as the
        /// cell size.
        /// </summary>
        public float ThawRadius { get { return (float)layout.rules.slide.thawRadius; } }
        public bool PickEnemy(Ray ray, LayerMask groundMask, out string id, out Vector3 position, out float radius)
        {
            return PickTarget(ray, groundMask, true, out id, out position, out radius);
        }
        public bool PickMoveTarget(Ray ray, LayerMask groundMask, out Vector3 point)
        {
            return PickTarget(ray, groundMask, false, out _, out point, out _);
        }
        /// <summary>
        /// Tests each enabled, active renderer's world bounds against the ray. Only hits closer
        /// than nearest are kept, and each one lowers nearest, so across repeated calls a candidate
        /// wins only by beating every earlier hit. The radius comes from the last improving hit and
        /// is at least 0.8; for example, extents x 0.5 and z 1.2 give 1.2. Returns false when
        /// nothing in this set was nearer.
        /// </summary>
        static bool HitModel(Ray ray, Renderer[] renderers, ref float nearest, out float radius)
        {
            radius = 0;
            foreach (Renderer renderer in renderers)
            {
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                Bounds bounds = renderer.bounds; float distance;
                if (!bounds.IntersectRay(ray, out distance) || distance >= nearest) continue;
                nearest = distance;
                radius = Mathf.Max(0.8f, bounds.extents.x, bounds.extents.z);
            }
            return radius > 0;
        }
        /// <summary>
        /// limit starts at the ground hit distance plus 0.1, or 600 with no ground hit, so targets
        /// behind the terrain are ignored. One shared limit means the nearest hit among actors and
        /// drops sets id. The local actor is never picked. enemiesOnly skips ninjas and drops, and
        /// dead actors can be hit only through their death marker, which reports the marker's
        /// position.
        /// </summary>
        bool PickTarget(Ray ray, LayerMask groundMask, bool enemiesOnly, out string id, out Vector3 position, out float radius)
        {
            id = null; position = Vector3.zero; radius = 0;
            float limit = Physics.Raycast(ray, out RaycastHit hit, 600, groundMask, QueryTriggerInteraction.Ignore) ? hit.distance + 0.1f : 600;
            foreach (KeyValuePair<string, Visual> item in actors)
            {
                Visual visual = item.Value;
                if (item.Key == localId || enemiesOnly && visual.Ninja) continue;
                if (visual.Dead)
                {
                    if (visual.DeathCircle && HitModel(ray, visual.MarkerRenderers, ref limit, out float deathRadius))
                    { id = item.Key; position = visual.DeathCircle.transform.position; radius = deathRadius; }
                    continue;
                }
                // Hidden models cannot be picked.
                if (!visual.Model.activeInHierarchy) continue;
                if (HitModel(ray, visual.TargetRenderers, ref limit, out float actorRadius))
                { id = item.Key; position = visual.Root.transform.position; radius = actorRadius; }
            }
            if (!enemiesOnly) foreach (KeyValuePair<string, Effect> item in effects)
            {
                Effect drop = item.Value;
                if (drop.Drop && HitModel(ray, drop.TargetRenderers, ref limit, out float dropRadius))
                { id = item.Key; position = drop.Root.transform.position; radius = dropRadius; }
            }
            return id != null;
        }
        /// <summary>
        /// Expects MiniGameLayout on the same object, because the music clip, pitch and later every
        /// prefab come from it.
        /// </summary>
        void Awake()
        {
            layout = GetComponent<MiniGameLayout>();
            dropChest = Resources.Load<GameObject>("WorldModels/GroundItemChest");
            dropTome = Resources.Load<GameObject>("MiniGames/Models/Generated/GroundTome");
            thawMaterial = Resources.Load<Material>("MiniGames/ThawedIce");
            gruntShadowSprite = Resources.Load<Sprite>("MiniGames/GruntShadow");
            music = gameObject.AddComponent<AudioSource>();
            music.clip = layout.music; music.pitch = layout.musicPitch; music.loop = true; music.volume = 0.3f;
            ClientSound.Bind(music, ClientSound.Channel.Music);
            music.spatialBlend = 0; music.playOnAwake = false;
        }
        /// <summary>
        /// Ninjas are always built fresh, while other kinds reuse a pooled visual when one exists.
        /// The reset at the end clears pose and cast state so a pooled visual does not carry over
        /// its last animation.
        /// </summary>
        Visual Create(MiniActorView actor)
        {
            bool ninja = actor.kind == "ninja";
            Visual visual; if (!ninja && wolfPool.Count > 0) { visual = wolfPool.Pop(); visual.Root.SetActive(true); }
            else
            {
                visual = new Visual { Root = new GameObject(actor.kind), Ninja = ninja };
                visual.Root.transform.SetParent(transform);
                visual.Model = Instantiate(ninja ? layout.playerModel : layout.mobModel, visual.Root.transform);
                // The model is turned 90 degrees inside its root, so the root's yaw is the heading
                // the server sends.
                visual.Model.transform.localRotation = Quaternion.Euler(0, 90, 0);
                if (ninja) visual.Model.transform.localScale *= layout.playerModelScale;
                visual.TargetRenderers = visual.Model.GetComponentsInChildren<Renderer>();
                if (!ninja)
                {
                    SpriteRenderer shadow = new GameObject("Grunt ground shadow").AddComponent<SpriteRenderer>();
                    visual.GruntShadow = shadow.transform;
                    visual.GruntShadow.SetParent(visual.Model.transform, false);
                    visual.GruntShadow.localPosition = Vector3.up * 0.05f;
                    shadow.sprite = gruntShadowSprite;
                }
                visual.Animation = visual.Model.GetComponentInChildren<Animation>();
                // The clip cache is filled only when a visual is built, and pooled reuse keeps the
                // cache it already has.
                if (visual.Animation) foreach (AnimationState state in visual.Animation) visual.Clips[state.name] = state;
            }
            visual.Root.name = actor.kind + " " + actor.id;
            // The first placement uses the snapshot pose directly, with no tween.
            visual.Root.transform.SetPositionAndRotation(Position(actor.x, actor.z), Quaternion.Euler(0, (float)actor.yaw, 0));
            if (visual.GruntShadow) visual.GruntShadow.rotation = groundRotation;
            if (visual.Animation) visual.Animation.Stop();
            visual.Pose = null; visual.Dead = false; visual.CastSequence = 0; visual.CastEnd = 0;
            return visual;
        }
        /// <summary>
        /// Runs once per snapshot. It schedules the music, reconciles actors, removes missing
        /// actors, repaints thaw cells, and then reconciles effects. Effects are handled after
        /// actors so that the scratch sets can be reused.
        /// </summary>
        public override void Apply(OnlineWorld owner, MiniGameView view, string id)
        {
            world = owner; localId = id;
            if (!musicScheduled && music.clip)
            {
                // Elapsed match time minus the start delay; a negative offset means the music
                // still has to wait. Example: 2 s elapsed with a 5 s delay gives -3, so playback
                // starts in 3 s.
                double started = view.matchStartedAt > 0 ? Math.Max(0, view.now - view.matchStartedAt) : 0;
                double offset = started - layout.musicStartDelay;
                if (offset < 0) music.PlayDelayed((float)-offset);
                else
                {
                    // The offset is scaled by pitch because a faster pitch moves through the clip
                    // faster, and wrapped by clip length because the clip loops. With pitch 1,
                    // offset 60 and a 40 s clip, playback starts at 20 s.
                    music.time = (float)((offset * music.pitch) % music.clip.length);
                    music.Play();
                }
                musicScheduled = true;
            }
            bool roundChanged = round != view.round; round = view.round; present.Clear();
            // A new round drops every effect at once, without outros.
            if (roundChanged) { foreach (Effect effect in effects.Values) Release(effect, false); effects.Clear(); }
            foreach (MiniActorView actor in view.actors)
            {
                present.Add(actor.id);
                if (!actors.TryGetValue(actor.id, out Visual visual))
                {
                    visual = Create(actor); actors.Add(actor.id, visual);
                    if (actor.id == id)
                    {
                        localRing = OnlineWorld.MakeRing("Your ninja", 1.1f, new Color(0.5f, 0.95f, 0.26f));
                        localRing.transform.SetParent(visual.Root.transform, false);
                    }
                }
                visual.FromPosition = visual.Root.transform.position;
                // The tween runs from the current on-screen pose to the new one over the server
                // time since this actor's previous snapshot, clamped to 0.01–0.15 s. On the first
                // snapshot SnapshotAt is 0, so the gap clamps to 0.15.
                visual.Target = Position(actor.x, actor.z); visual.FromRotation = visual.Root.transform.rotation; visual.Rotation = Quaternion.Euler(0, (float)actor.yaw, 0); visual.RotationInterval = Mathf.Clamp((float)(view.now - visual.SnapshotAt), 0.01f, 0.15f); visual.SnapshotAt = view.now; visual.ReceivedAt = Time.unscaledTime;
                // A sliding actor faces its new yaw immediately.
                if (actor.sliding) visual.Root.transform.rotation = visual.Rotation;
                // Snaps instead of tweening after a round change, after a revive, or after a jump
                // longer than 12 units (144 is 12 squared).
                if (roundChanged || actor.revives != visual.Revives || (visual.Target - visual.FromPosition).sqrMagnitude > 144) { visual.Root.transform.position = visual.FromPosition = visual.Target; }
                if (actor.revives != visual.Revives)
                {
                    visual.Revives = actor.revives; visual.Pose = null; visual.CastEnd = 0; visual.Root.transform.rotation = visual.FromRotation = visual.Rotation;
                }
                bool dead = actor.outcome == "dead"; float age = (float)Math.Max(0, view.now - actor.diedAt);
                // Plays only for the local actor, on the transition to dead, and only when the
                // death is under a second old, so joining late or repeated snapshots do not replay
                // it.
                if (dead && !visual.Dead && actor.id == id && age < 1 && layout.deathSound) AudioSource.PlayClipAtPoint(layout.deathSound, visual.Target, 0.6f * ClientSound.Effects);
                visual.Dead = dead;
                // A dead ninja's visibility follows its death clips; every other actor follows the
                // hidden flag.
                if (visual.Ninja && dead) ShowNinjaDeath(visual, age); else visual.Model.SetActive(!actor.hidden);
                // The marker is created once per death and tinted per renderer through a property
                // block by player slot, then moved on later snapshots and destroyed on revival.
                if (visual.Ninja && dead && !visual.DeathCircle)
                {
                    visual.DeathCircle = Instantiate(deathCirclePrefab, Position(actor.markerX, actor.markerZ), Quaternion.identity, transform);
                    var block = new MaterialPropertyBlock();
                    block.SetColor("_PlayerColor", playerColors[Mathf.Clamp(actor.playerSlot, 0, playerColors.Length - 1)]);
                    visual.MarkerRenderers = visual.DeathCircle.GetComponentsInChildren<Renderer>();
                    foreach (Renderer renderer in visual.MarkerRenderers) renderer.SetPropertyBlock(block);
                }
                else if (dead && visual.DeathCircle) visual.DeathCircle.transform.position = Position(actor.markerX, actor.markerZ);
                else if (!dead && visual.DeathCircle) { UnityEngine.Object.Destroy(visual.DeathCircle); visual.DeathCircle = null; }
                // A new cast sequence plays Spell only while the cast is still running, the actor
                // is visible, and the clip exists. CastEnd holds the clip's length so that Stand
                // does not cut it short.
                if (!dead && actor.castSequence != visual.CastSequence)
                {
                    visual.CastSequence = actor.castSequence;
                    if (actor.castUntil > view.now && !actor.hidden && visual.Clips.TryGetValue("Spell", out AnimationState spell)) { visual.Pose = null; visual.CastEnd = Time.unscaledTime + spell.length; Play(visual, "Spell", true, 1); }
                }
                if (!visual.Ninja || !dead)
                {
                    // Animation is picked only when the actor is dead, moving, or past its cast.
                    // Walk playback is scaled by walkSpeed over the model's walk speed, so 4 over
                    // 2 plays at 2x. Death plays once and the other clips loop.
                    if (dead || actor.moving || Time.unscaledTime >= visual.CastEnd)
                    {
                        if (dead || actor.moving) visual.CastEnd = 0;
                        float speed = visual.Ninja ? layout.playerAnimationWalkSpeed : layout.mobAnimationWalkSpeed;
                        Play(visual, dead ? "Death" : actor.moving ? "Walk" : "Stand", dead, actor.moving ? (float)actor.walkSpeed / Mathf.Max(0.01f, speed) : 1);
                    }
                }
                // Roots and aura are attached to the actor's root while their state lasts and
                // handed to Finish when it ends.
                bool rooted = actor.rootUntil > view.now;
                if (rooted && !visual.Roots && layout.rootsEffect) visual.Roots = Instantiate(layout.rootsEffect, visual.Root.transform);
                if (!rooted && visual.Roots) { Finish(visual.Roots); visual.Roots = null; }
                if (actor.auraRank > 0 && !visual.Aura && layout.auraEffect) visual.Aura = Instantiate(layout.auraEffect, visual.Root.transform);
                if (actor.auraRank == 0 && visual.Aura) { Finish(visual.Aura); visual.Aura = null; }
            }
            removed.Clear();
            // Ids are collected first because a dictionary cannot be changed while it is being
            // enumerated.
            foreach (string key in actors.Keys) if (!present.Contains(key)) removed.Add(key);
            foreach (string key in removed)
            {
                Visual visual = actors[key]; actors.Remove(key);
                if (visual.DeathCircle) UnityEngine.Object.Destroy(visual.DeathCircle);
                if (visual.Roots) { UnityEngine.Object.Destroy(visual.Roots); visual.Roots = null; }
                // At most 64 non-ninja visuals are pooled; the rest are destroyed.
                if (!visual.Ninja && wolfPool.Count < 64) { visual.Root.SetActive(false); wolfPool.Push(visual); }
                else UnityEngine.Object.Destroy(visual.Root);
            }
            present.Clear();
            UpdateThawedTerrain(view);
            foreach (MiniEffectView effectView in view.effects)
            {
                effects.TryGetValue(effectView.id, out Effect effect);
                // A drop whose item kind changed is released here and rebuilt below.
                if (effect != null && effect.Drop && effect.Item != effectView.kind) { Release(effect); effects.Remove(effectView.id); effect = null; }
                if (effect == null)
                {
                    // Thaw effects are drawn only through the terrain mesh.
                    if (effectView.kind == "thaw") continue;
                    // Unknown kinds get no prefab and fall through to the drop branch, or are
                    // skipped if they are not drops.
                    GameObject prefab = effectView.kind == "revive" ? layout.reviveEffect : effectView.kind == "leap" ? layout.blinkEffect : effectView.kind == "thaw_cast" ? layout.thawEffect : effectView.kind == "leap_caster" ? layout.leapCasterEffect : effectView.kind == "thaw_end" ? layout.thawEndEffect : null;
                    effect = new Effect();
                    if (prefab)
                    {
                        effect.Root = Instantiate(prefab, Position(effectView.x, effectView.z), Quaternion.identity, transform);
                        if (effectView.kind == "revive")
                        {
                            // Time since the effect started, so the animation and native effect
                            // are seeked and a late joiner sees the effect mid-play.
                            float time = (float)Math.Max(0, view.now - effectView.startsAt);
                            WarcraftMobMaterials materials = effect.Root.GetComponent<WarcraftMobMaterials>();
                            Color32 color = playerColors[Mathf.Clamp(effectView.playerSlot, 0, playerColors.Length - 1)];
                            // Multiplies the color keys of material index 0 by the player color to
                            // tint the effect.
                            foreach (MobMaterialPhase phase in materials.phases)
                                foreach (WarcraftSpellTrack track in phase.tracks)
                                    if (track.materialIndex == 0)
                                        for (int i = 0; i < track.colors.Length; i++) track.colors[i] *= color;
                            Animation animation = effect.Root.GetComponentInChildren<Animation>();
                            if (animation && animation["Stand"] != null) { animation.Play("Stand"); animation["Stand"].time = time; animation.Sample(); }
                            // The sound plays only within the first 0.4 s, not for a revive that
                            // is already under way.
                            if (time < 0.4f && layout.reviveSound) AudioSource.PlayClipAtPoint(layout.reviveSound, effect.Root.transform.position, ClientSound.Effects);
                        }
                        WarcraftNativeEffect native = effect.Root.GetComponent<WarcraftNativeEffect>();
                        if (native) native.Seek((float)Math.Max(0, view.now - effectView.startsAt));
                    }
                    else if (effectView.id.StartsWith("drop_", StringComparison.Ordinal) && dropChest)
                    {
                        // texp and tkno use the tome model. Tomes are picked only by their skinned
                        // renderers, and chests by all of their renderers.
                        bool tome = effectView.kind == "texp" || effectView.kind == "tkno";
                        effect.Root = Instantiate(tome ? dropTome : dropChest, Position(effectView.x, effectView.z), Quaternion.identity, transform);
                        effect.Item = effectView.kind; effect.Drop = true;
                        effect.TargetRenderers = tome ? effect.Root.GetComponentsInChildren<SkinnedMeshRenderer>() : effect.Root.GetComponentsInChildren<Renderer>();
                        // Loops the first clip whose name starts with Stand.
                        if (tome) { Animation animation = effect.Root.GetComponentInChildren<Animation>(); if (animation) foreach (AnimationState state in animation) if (state.name.StartsWith("Stand", StringComparison.OrdinalIgnoreCase)) { state.wrapMode = WrapMode.Loop; animation.Play(state.name); break; } }
                    }
                    else continue;
                    effects.Add(effectView.id, effect);
                }
                // Marks every listed effect, new or existing, so that the sweep below keeps it.
                present.Add(effectView.id);
                if (effect.Drop)
                {
                    Vector3 current = effect.Root.transform.position;
                    // Moves a drop only when its x or z changed, which avoids a ground-height
                    // lookup each snapshot.
                    if (current.x != (float)effectView.x || current.z != (float)effectView.z) effect.Root.transform.position = Position(effectView.x, effectView.z);
                }
            }
            removed.Clear();
            foreach (string key in effects.Keys) if (!present.Contains(key)) removed.Add(key);
            // Effects that are no longer listed are released with their outro.
            foreach (string key in removed) { Release(effects[key]); effects.Remove(key); }
        }
        /// <summary>
        /// painted is the cell set the mesh currently shows; incoming is rebuilt from each
        /// snapshot.
        /// </summary>
        readonly HashSet<Vector2Int> painted = new HashSet<Vector2Int>();
        readonly HashSet<Vector2Int> incoming = new HashSet<Vector2Int>();
        /// <summary>
        /// Each active thaw effect is rounded to a grid cell of size 2 × ThawRadius measured from
        /// mapMin. With ThawRadius 1.5 the cell is 3, so x 7.4 from a minimum of 0 gives 2.47,
        /// which rounds to cell 2. The mesh is rebuilt only when the cell set differs.
        /// </summary>
        void UpdateThawedTerrain(MiniGameView view)
        {
            incoming.Clear();
            float cell = ThawRadius * 2;
            foreach (MiniEffectView effect in view.effects)
            {
                if (effect.kind != "thaw" || view.now < effect.startsAt || view.now >= effect.endsAt) continue;
                incoming.Add(new Vector2Int(Mathf.RoundToInt(((float)effect.x - layout.mapMin.x) / cell), Mathf.RoundToInt(((float)effect.z - layout.mapMin.y) / cell)));
            }
            if (painted.SetEquals(incoming)) return;
            painted.Clear(); painted.UnionWith(incoming);
            // The mesh object and its renderer are created on first use and reused afterwards.
            if (!rockSurface)
            {
                GameObject surface = new GameObject("Оттепель · скала Нордскола");
                surface.transform.SetParent(transform, false);
                rockSurface = new Mesh { name = "Nrck" };
                surface.AddComponent<MeshFilter>().sharedMesh = rockSurface;
                MeshRenderer renderer = surface.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = thawMaterial;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
            rockSurface.Clear();
            // An empty set leaves the cleared mesh, so nothing is drawn.
            if (painted.Count == 0) return;
            // Each painted cell adds its own corner and the three at -1 offsets, so every quad
            // touching the cell is generated.
            var corners = new HashSet<Vector2Int>();
            foreach (Vector2Int marker in painted)
                for (int z = -1; z <= 0; z++)
                    for (int x = -1; x <= 0; x++)
                        corners.Add(marker + new Vector2Int(x, z));

            var vertices = new List<Vector3>(); var uvs = new List<Vector2>(); var triangles = new List<int>();
            foreach (Vector2Int corner in corners)
            {
                // Each quad spans from the center of cell corner to the center of cell corner+1,
                // so its four vertices sit on four cells. Their painted flags form a 4-bit mask: 2
                // self, 1 right, 8 up, 4 diagonal. With only self and right painted, tile 3 maps
                // to atlas column 3, row 0.
                int tile = (painted.Contains(corner) ? 2 : 0) + (painted.Contains(corner + Vector2Int.right) ? 1 : 0)
                    + (painted.Contains(corner + Vector2Int.up) ? 8 : 0) + (painted.Contains(corner + Vector2Int.one) ? 4 : 0);
                int u = tile % 4, v = tile / 4;
                // Fully covered quads pick one of 16 variants from columns 4–7, chosen by the low
                // two bits of x and y, to break up repetition.
                if (tile == 15) { u = 4 + (corner.x & 3); v = corner.y & 3; }
                int o = vertices.Count;
                for (int dz = 0; dz <= 1; dz++) for (int dx = 0; dx <= 1; dx++)
                {
                    float x = layout.mapMin.x + (corner.x + dx) * cell, z = layout.mapMin.y + (corner.y + dz) * cell;
                    // Vertices follow terrain height plus a 0.035 lift and are stored in this
                    // object's local space.
                    vertices.Add(transform.InverseTransformPoint(new Vector3(x, world.Height(x, z) + 0.035f, z)));
                    // The atlas is 8 by 4 tiles. UVs are inset by 1/128 of a tile so neighboring
                    // tiles do not bleed in, and rows are counted from the top.
                    uvs.Add(new Vector2((u + Mathf.Lerp(1f / 128, 127f / 128, dx)) / 8, (3 - v + Mathf.Lerp(1f / 128, 127f / 128, dz)) / 4));
                }
                triangles.AddRange(new[] { o, o + 2, o + 1, o + 1, o + 2, o + 3 });
            }
            rockSurface.SetVertices(vertices); rockSurface.SetUVs(0, uvs); rockSurface.SetTriangles(triangles, 0);
        }
        /// <summary>
        /// Depends on world, which Apply sets.
        /// </summary>
        Vector3 Position(double x, double z) { return new Vector3((float)x, world.Height((float)x, (float)z), (float)z); }
        /// <summary>
        /// Plays Death, then Dissipate (or Death 01), according to age. With a 2 s Death and age
        /// 2.5, the second clip shows at 0.5 s. The model is hidden once both clips are over, or
        /// when no clip exists.
        /// </summary>
        static void ShowNinjaDeath(Visual v, float age)
        {
            v.Clips.TryGetValue("Death", out AnimationState dissolve);
            if (!v.Clips.TryGetValue("Dissipate", out AnimationState vanish)) v.Clips.TryGetValue("Death 01", out vanish);
            float dissolveLength = dissolve != null ? dissolve.length : 0;
            AnimationState state = age < dissolveLength ? dissolve : vanish;
            float time = age < dissolveLength ? age : age - dissolveLength;
            bool visible = state != null && time < state.length;
            v.Model.SetActive(visible);
            if (!visible || v.Pose == state.name) return;
            // The time is set after Play because Play resets it to 0.
            Play(v, state.name, true, 1); state.time = time;
        }
        /// <summary>
        /// Falls back to the first clip named with name plus a space, skipping Alternate clips, and
        /// caches it under name. Speed updates on every call, but the clip restarts only when the
        /// pose changes.
        /// </summary>
        static void Play(Visual v, string name, bool once, float speed)
        {
            if (!v.Animation) return;
            if (!v.Clips.TryGetValue(name, out AnimationState state))
            {
                foreach (AnimationState candidate in v.Animation)
                    if (candidate.name.StartsWith(name + " ", StringComparison.OrdinalIgnoreCase) && candidate.name.IndexOf("Alternate", StringComparison.OrdinalIgnoreCase) < 0) { state = candidate; v.Clips[name] = state; break; }
                if (state == null) return;
            }
            state.speed = speed;
            if (v.Pose == name) return;
            state.wrapMode = once ? WrapMode.ClampForever : WrapMode.Loop;
            state.time = 0; v.Animation.CrossFade(state.name, 0.15f); v.Pose = name;
        }
        void Update()
        {
            UpdateShopSelection();
            // A frame-rate-independent smoothing factor, about 0.34 at 60 fps.
            float smoothing = 1 - Mathf.Exp(-25 * Time.unscaledDeltaTime);
            foreach (Visual visual in actors.Values)
            {
                // Rises from 0 to 1 over RotationInterval after the snapshot arrived, then holds
                // at the target.
                float alpha = Mathf.Clamp01((Time.unscaledTime - visual.ReceivedAt) / visual.RotationInterval);
                visual.Root.transform.position = Vector3.Lerp(visual.FromPosition, visual.Target, alpha);
                // Ninjas turn by smoothing from their current rotation; other actors follow the
                // same timed tween as their position.
                visual.Root.transform.rotation = visual.Ninja ? Quaternion.Slerp(visual.Root.transform.rotation, visual.Rotation, smoothing) : Quaternion.Slerp(visual.FromRotation, visual.Rotation, alpha);
                if (visual.GruntShadow) visual.GruntShadow.rotation = groundRotation;
            }
        }
        /// <summary>
        /// Rebuilds the shop ring only when the selected id changes, and hides the ring if no shop
        /// spawn matches. The local ring shows only while no shop is selected and the local actor
        /// is alive.
        /// </summary>
        void UpdateShopSelection()
        {
            if (!world) return;
            string id = world.SlideSelectedShopId;
            if (id != selectedShop)
            {
                selectedShop = id;
                MiniSpawn spawn = Array.Find(layout.rules.spawns, candidate => candidate.kind == "shop" && candidate.id == id);
                if (spawn != null)
                {
                    if (!shopRing)
                    {
                        shopRing = OnlineWorld.MakeRing("Selected Ninja Vendor", shopSelectionRadius, new Color(0.5f, 0.95f, 0.26f));
                        shopRing.transform.SetParent(transform, false);
                    }
                    shopRing.transform.position = Position(spawn.x, spawn.z) + Vector3.up * 0.04f;
                }
                if (shopRing) shopRing.gameObject.SetActive(spawn != null);
            }
            if (localRing) localRing.gameObject.SetActive(selectedShop == null && actors.TryGetValue(localId, out Visual local) && !local.Dead);
        }
        /// <summary>
        /// Editor helper that draws the revive radius around each death marker and the selection
        /// radius around each shop placement.
        /// </summary>
        void OnDrawGizmosSelected()
        {
            MiniGameLayout layout = GetComponent<MiniGameLayout>();
            if (layout) foreach (Visual actor in actors.Values) if (actor.DeathCircle) { Gizmos.color = Color.cyan; Gizmos.DrawWireSphere(actor.DeathCircle.transform.position, (float)layout.rules.slide.reviveRadius); }
            Gizmos.color = new Color(0.5f, 0.95f, 0.26f);
            foreach (MiniGamePlacement placement in GetComponentsInChildren<MiniGamePlacement>()) if (placement.kind == "shop") Gizmos.DrawWireSphere(placement.transform.position, shopSelectionRadius);
        }
        /// <summary>
        /// With an outro, the native effect is finished instead of destroyed; otherwise, or without
        /// that component, the object is destroyed.
        /// </summary>
        static void Release(Effect effect, bool playOutro = true)
        {
            if (!effect.Root) return;
            if (playOutro && effect.Root.TryGetComponent(out WarcraftNativeEffect native)) native.Finish();
            else UnityEngine.Object.Destroy(effect.Root);
        }
        /// <summary>
        /// Reparents to this object with the world pose kept, so the effect outlives an actor root
        /// that is pooled or destroyed.
        /// </summary>
        void Finish(GameObject effect)
        {
            effect.transform.SetParent(transform, true);
            WarcraftLoopEffect loop = effect.GetComponent<WarcraftLoopEffect>();
            if (loop) loop.Finish(); else UnityEngine.Object.Destroy(effect);
        }
        /// <summary>
        /// Frees the runtime mesh and the ring materials created by this presentation.
        /// </summary>
        void OnDestroy()
        {
            if (rockSurface) Destroy(rockSurface);
            if (localRing) Destroy(localRing.material);
            if (shopRing) Destroy(shopRing.material);
        }
    }
}
