/*
 * Builds the on-screen hero visuals. HeroCardPreview clones a skin's model far from the play area
 * on layer 30 and samples its standing pose. It swaps in studio material copies and renders the
 * model with a private orthographic camera into a RenderTexture, which Draw places into a GUI
 * rect. HeroGhost swaps a bound model's materials for ghost copies and puts the originals back on
 * un-hide, rebind or destroy. HeroEffectVisual turns one skill event into a prefab, projectile,
 * beam, particles or ring, re-aims it every LateUpdate and destroys itself when its time is up.
 * HeroShrapnelBurst, found on an effect prefab, drops rounds across a radius over
 * emissionDuration.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Obvera {
/// <summary>
/// Один реальный экземпляр выбранной модели, камера Студии и RenderTexture под ячейку выбора.
/// Модель стоит в своей позе, кадр строится по точкам этой позы.
/// </summary>
public sealed class HeroCardPreview : System.IDisposable {
    private const float FloorY = 0.14f;
    /// <summary>
    /// Parent of the cloned model and the card camera, so destroying it in Dispose removes both.
    /// </summary>
    private readonly GameObject root;
    private readonly Camera camera;
    public RenderTexture Texture { get; private set; }
    /// <summary>
    /// Every studio material this card created; the card owns them, and Dispose destroys them
    /// because they are not children of root.
    /// </summary>
    private readonly List<Material> materials = new List<Material>();

    /// <summary>
    /// Each card needs a distinct index: roots sit 50 units apart along X from 1800, so index 2
    /// lands at (1900, 0, 1800).
    /// </summary>
    public HeroCardPreview(CharacterSkin skin, int index, Camera worldCamera) {
        root = new GameObject("Карточка — " + skin.displayName);
        root.transform.position = new Vector3(1800 + index * 50, 0, 1800);
        // Removes layer 30 from the world camera, so card models, moved to that layer below, are
        // drawn only by card cameras.
        worldCamera.cullingMask &= ~(1 << 30);

        var model = Object.Instantiate(skin.model, root.transform);
        model.transform.localScale = skin.scale;
        model.transform.localRotation = Quaternion.Euler(0, skin.yaw, 0);
        // Every child, inactive ones included, goes to layer 30, the only layer the card camera
        // renders.
        foreach (Transform t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 30;
        var anim = model.GetComponentInChildren<Animation>();
        if (anim) {
            // Модель вне поля зрения основной камеры, поэтому анимация не должна отсекаться.
            anim.cullingType = AnimationCullingType.AlwaysAnimate;
            foreach (AnimationState s in anim) s.wrapMode = WrapMode.Loop;
            // Pose falls back in order: the skin's previewAnimation if that state exists, then
            // Stand, then Stand 01, then the first state whose name starts with Stand in any case
            // and contains neither Defend nor Victory. If none match, nothing plays and the model
            // keeps its default pose.
            string pose = !string.IsNullOrEmpty(skin.previewAnimation) && anim[skin.previewAnimation] != null
                ? skin.previewAnimation : anim.GetClip("Stand") ? "Stand"
                : anim.GetClip("Stand 01") ? "Stand 01" : null;
            if (pose == null) foreach (AnimationState s in anim)
                if (s.name.StartsWith("Stand", System.StringComparison.OrdinalIgnoreCase)
                    && !s.name.Contains("Defend") && !s.name.Contains("Victory")) { pose = s.name; break; }
            // Sample applies the first frame at once, so the vertices baked below already show the
            // chosen pose.
            if (pose != null) { anim.Play(pose); anim[pose].speed = skin.previewAnimationSpeed; anim[pose].time = 0; anim.Sample(); }
        }

        // Точки стоящей позы, а не T-pose модели.
        var points = new List<Vector3>();
        // One pass both collects world-space vertex points for framing and swaps every renderer's
        // materials.
        foreach (Renderer child in model.GetComponentsInChildren<Renderer>()) {
            if (child is SkinnedMeshRenderer skinnedRenderer) {
                // BakeMesh snapshots the skinned mesh in its sampled pose; its vertices are local
                // to the renderer, hence TransformPoint, and the temporary mesh is destroyed right
                // after reading.
                var mesh = new Mesh(); skinnedRenderer.BakeMesh(mesh);
                foreach (Vector3 v in mesh.vertices) points.Add(child.transform.TransformPoint(v));
                Object.Destroy(mesh);
            } else {
                MeshFilter filter = child.GetComponent<MeshFilter>();
                // A static mesh adds points only when CPU-readable; an unreadable one adds none
                // but still gets studio materials.
                if (filter && filter.sharedMesh && filter.sharedMesh.isReadable)
                    foreach (Vector3 v in filter.sharedMesh.vertices) points.Add(child.transform.TransformPoint(v));
            }
            var current = child.sharedMaterials;
            var replacement = new Material[current.Length];
            for (int i = 0; i < current.Length; i++) {
                // Each slot gets its own HudModel copy carrying the original main texture, with
                // _Studio set to 1.
                var studio = new Material(Resources.Load<Material>("HudModel"));
                studio.SetTexture("_BaseMap", current[i].mainTexture);
                studio.SetFloat("_Studio", 1);
                // The cutoff is copied only when the source has _AlphaClip above 0.5 and also
                // exposes alphaCutoff.
                if (current[i].HasProperty("_AlphaClip") && current[i].GetFloat("_AlphaClip") > 0.5f && current[i].HasProperty("alphaCutoff"))
                    studio.SetFloat("_Cutoff", current[i].GetFloat("alphaCutoff"));
                materials.Add(studio); replacement[i] = studio;
            }
            child.sharedMaterials = replacement;
            child.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Skinned renderers keep updating off-screen because this model never lies in the main
            // camera's view.
            if (child is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = true;
        }

        // 384 by 480 gives an aspect of 0.8, which FrameStandingPose and Draw both read back from
        // Texture.
        Texture = new RenderTexture(384, 480, 24, RenderTextureFormat.ARGB32) { name = "Карточка " + skin.id, antiAliasing = 1 };
        Texture.Create();
        var camObject = new GameObject("Камера карточки"); camObject.transform.SetParent(root.transform);
        camera = camObject.AddComponent<Camera>();
        camera.targetTexture = Texture; camera.clearFlags = CameraClearFlags.SolidColor;
        // Background alpha is 0, so alpha blending in Draw lets the GUI show around the model.
        camera.backgroundColor = new Color(0.025f, 0.035f, 0.055f, 0); camera.cullingMask = 1 << 30;
        camera.nearClipPlane = 0.05f; camera.farClipPlane = 25; camera.fieldOfView = 32; camera.allowHDR = false;
        // Depth -25 orders this camera before cameras with higher depth.
        camera.allowMSAA = false; camera.depth = -25;
        // Framing must follow camera and texture setup, since it reads the texture aspect and
        // writes the camera transform.
        FrameStandingPose(points);
        // Таблички модели поворачиваются к камере карточки.
        foreach (WarcraftBillboardBones plate in model.GetComponentsInChildren<WarcraftBillboardBones>()) plate.targetCamera = camera;
        // URP extras are switched off for this camera: no post-processing, no shadows, no color or
        // depth textures.
        var data = camera.GetUniversalAdditionalCameraData();
        data.renderPostProcessing = false; data.renderShadows = false;
        data.requiresColorOption = CameraOverrideOption.Off; data.requiresDepthOption = CameraOverrideOption.Off;
    }

    /// <summary>
    /// Frames the pose with the feet centred at the bottom. size is the full visible height: the
    /// view spans from 0.14·size below the feet to 0.86·size above. Points must fit within
    /// 0.81·size above, 0.115·size below and 0.46·size·aspect sideways. If the highest point
    /// projects to y = 2 and the widest to x = 0.4, size = max(0.1, 0.4/(0.46·0.8) ≈ 1.09, 2/0.81 ≈
    /// 2.47) = 2.47, giving orthographicSize 1.235.
    /// </summary>
    private void FrameStandingPose(List<Vector3> pose) {
        // With no points, framing uses three corners of the combined renderer bounds; that box
        // also contains the root position because it starts there.
        if (pose.Count == 0) {
            var r = new Bounds(root.transform.position, Vector3.zero);
            foreach (Renderer child in root.GetComponentsInChildren<Renderer>()) r.Encapsulate(child.bounds);
            pose.Add(r.min); pose.Add(new Vector3(r.max.x, r.min.y, r.max.z)); pose.Add(r.max);
        }
        var bounds = new Bounds(pose[0], Vector3.zero);
        foreach (Vector3 v in pose) bounds.Encapsulate(v);
        // Feet are the points in the lowest 4% of the pose's height. The minimum point always
        // passes the !(v.y > footY) test, so feet is never left empty.
        float footY = bounds.min.y + bounds.size.y * 0.04f;
        Bounds feet = default; bool hasFeet = false;
        foreach (Vector3 v in pose) if (!(v.y > footY)) {
                if (!hasFeet) { feet = new Bounds(v, Vector3.zero); hasFeet = true; } else feet.Encapsulate(v);
            }
        // Horizontal centring follows the feet, not the whole bounds, so a weapon held out to one
        // side doesn't pull the model off-centre.
        Vector3 focus = new Vector3(feet.center.x, bounds.min.y, feet.center.z);
        camera.orthographic = true; camera.aspect = (float)Texture.width / Texture.height;
        // Pitched 12 degrees down with yaw 180, the camera looks toward world -Z.
        camera.transform.rotation = Quaternion.Euler(12, 180, 0);
        // 0.1 is the smallest visible height, used when all points collapse onto the focus.
        float size = 0.1f;
        foreach (Vector3 v in pose) {
            Vector3 c = v - focus;
            float x = Vector3.Dot(c, camera.transform.right), y = Vector3.Dot(c, camera.transform.up);
            // Half the visible width is 0.5·size·aspect, so 0.46 leaves a small side margin.
            size = Mathf.Max(size, Mathf.Abs(x) / (0.46f * camera.aspect));
            // Above the focus, 0.81 leaves 0.05·size of headroom; below it, 0.115 leaves
            // 0.025·size.
            size = Mathf.Max(size, y >= 0 ? y / 0.81f : -y / 0.115f);
        }
        camera.orthographicSize = size * 0.5f;
        // Raising the camera by 0.36·size puts the focus 0.14·size above the bottom edge, and
        // stepping back 10 units along forward keeps the model inside the 0.05 to 25 clip range.
        camera.transform.position = focus + camera.transform.up * (size * 0.36f) - camera.transform.forward * 10;
    }

    /// <summary>
    /// Called during GUI rendering. The image fits inside stage at the texture's aspect: a 300 by
    /// 500 stage gives height min(500, 300/0.8 = 375) = 375 and width 300. 86% of the 125 spare
    /// pixels, 107.5, goes above the image, so the card sits near the bottom.
    /// </summary>
    public void Draw(Rect stage) {
        float aspect = (float)Texture.width / Texture.height;
        float height = Mathf.Min(stage.height, stage.width / aspect);
        GUI.DrawTexture(new Rect(stage.center.x - height * aspect * 0.5f,
            stage.y + (stage.height - height) * 0.86f, height * aspect, height), Texture, ScaleMode.StretchToFill, true);
    }

    /// <summary>
    /// Disabling the camera stops it rendering into Texture.
    /// </summary>
    public void SetVisible(bool visible) { if (camera) camera.enabled = visible; }
    public void Dispose() {
        if (root) Object.Destroy(root);
        // The texture is released before it is destroyed; studio materials are destroyed
        // separately because they are not children of root.
        if (Texture) { Texture.Release(); Object.Destroy(Texture); }
        foreach (Material material in materials) if (material) Object.Destroy(material);
    }
}

/// <summary>Временная замена материалов модели на призрачный материал.</summary>
public sealed class HeroGhost : MonoBehaviour {
    /// <summary>
    /// Original material arrays per renderer, filled only while hidden and emptied by Restore.
    /// </summary>
    private readonly Dictionary<Renderer, Material[]> originals = new Dictionary<Renderer, Material[]>();
    private readonly List<Material> ghosts = new List<Material>();
    private bool hidden;
    private GameObject model;

    /// <summary>
    /// Restoring first gives the previous model back its materials before a new model is bound, and
    /// hidden resets to false.
    /// </summary>
    public void Bind(GameObject value) { Restore(); model = value; hidden = false; }
    public void SetHidden(bool value) {
        // Repeating the current state does nothing, so a second SetHidden(true) can't store ghost
        // arrays as the originals.
        if (value == hidden || !model) return;
        hidden = value;
        if (!value) { Restore(); return; }
        var template = Resources.Load<Material>("HeroGhost");
        // With no HeroGhost resource, hidden stays true though nothing changed; a later
        // SetHidden(false) then runs an empty Restore.
        if (!template) return;
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>()) {
            var current = renderer.sharedMaterials;
            originals[renderer] = current;
            var replacement = new Material[current.Length];
            for (int i = 0; i < current.Length; i++) {
                // Each ghost copy keeps the original slot's main texture.
                var material = new Material(template) { mainTexture = current[i].mainTexture };
                replacement[i] = material; ghosts.Add(material);
            }
            renderer.sharedMaterials = replacement;
        }
    }
    private void Restore() {
        // Renderers destroyed in the meantime are skipped; afterwards both collections are empty.
        foreach (KeyValuePair<Renderer, Material[]> entry in originals)
            if (entry.Key) entry.Key.sharedMaterials = entry.Value;
        originals.Clear();
        foreach (Material material in ghosts) if (material) Destroy(material);
        ghosts.Clear();
    }
    /// <summary>
    /// Returning originals and freeing the ghost copies here keeps a live model from holding
    /// destroyed materials.
    /// </summary>
    private void OnDestroy() { Restore(); }
}

/// Визуал одного события умения: снаряд, луч, частицы, кольцо или готовый префаб эффекта.
[DefaultExecutionOrder(1100)]
public sealed class HeroEffectVisual : MonoBehaviour {
    /// <summary>
    /// Initialize must run before the first LateUpdate, which reads world and data directly.
    /// </summary>
    private OnlineWorld world; private Obvera.Dedicated.SkillVisualEvent data;
    private Vector3 start, end; private float born, lifetime; private Transform target; private VillagerActor source;
    /// <summary>
    /// travelling covers arrow, holy and bullet, which move from start to end and end one frame
    /// after reaching t = 1; arrived and arrivalFrame record that frame.
    /// </summary>
    private GameObject projectile; private LineRenderer beam; private Material material; private bool travelling, arrived; private int arrivalFrame;
    /// <summary>
    /// particles and velocity are parallel lists: index i of one belongs to index i of the other.
    /// </summary>
    private readonly List<Transform> particles = new List<Transform>();
    private readonly List<Vector3> velocity = new List<Vector3>();
    private HeroSpellVisual spellFx; private Material ringMaterial;

    public void Initialize(OnlineWorld owner, Obvera.Dedicated.SkillVisualEvent e) {
        world = owner; data = e; born = Time.time; travelling = e.kind == "arrow" || e.kind == "holy" || e.kind == "bullet";
        // Travelling kinds may last as little as 0.001 s; other kinds last at least 0.12 s, so a
        // duration of 0 gives 0.12.
        lifetime = Mathf.Max(travelling ? 0.001f : 0.12f, (float)e.duration);
        // start rises 1.5 above the ground and end 1.15, until a source or target overrides them.
        start = new Vector3((float)e.fromX, owner.Height((float)e.fromX, (float)e.fromZ) + 1.5f, (float)e.fromZ);
        end = new Vector3((float)e.x, owner.Height((float)e.x, (float)e.z) + 1.15f, (float)e.z);
        target = owner.HeroTargetTransform(e.target);
        if (travelling || e.kind == "light" || e.kind == "charge") end = OnlineWorld.HeroAimPoint(target, end);
        source = owner.HeroSourceActor(e.source);
        // With a known source, travelling kinds and light start where ReleaseProjectile places the
        // shot toward end; every other kind starts at the weapon.
        if (source) start = travelling || e.kind == "light" ? source.ReleaseProjectile(end) : source.WeaponPosition;
        transform.position = end;
        // One material tints every orb, and the nine-point beams share it; OnDestroy frees it.
        material = new Material(Resources.Load<Material>("Marker")); material.color = Tint(e.kind);
        // Готовые префабы умений заменяют простые фигуры; фигуры ниже остаются запасными.
        var spell = Resources.Load<HeroSpellVisual>("HeroEffects/Skills/" + e.kind);
        if (spell) {
            // A prefab's own lifetime replaces the event's, and PositionSpell places the effect
            // before its first frame.
            spellFx = Object.Instantiate(spell, transform); lifetime = spellFx.lifetime; PositionSpell();
            if (e.kind == "charge") {
                // Длительность заряда берётся из события, а не из префаба.
                lifetime = Mathf.Max(0.1f, (float)e.duration);
                var aim = spellFx.GetComponent<HeroAimVisual>();
                if (aim) aim.SetDuration(lifetime);
            }
            // Radius-scaled prefabs never shrink below 0.1.
            if (spellFx.scaleToRadius) spellFx.transform.localScale = Vector3.one * Mathf.Max(0.1f, e.radius);
            // Префаб с разлётом шрапнели сам порождает осколки по области.
            var burst = spellFx.GetComponent<HeroShrapnelBurst>();
            if (burst) burst.Initialize(owner, e.radius);
            // The source plays its skill pose for every prefab kind except rain, blood and charge.
            if (source && e.kind != "rain" && e.kind != "blood" && e.kind != "charge") source.PlaySkillPose(e.kind, true);
            spellFx.PlaySound();
        } else if (e.kind == "arrow" || e.kind == "holy") {
            var flightPrefab = Resources.Load<GameObject>("HeroEffects/" + e.kind + "/" + e.kind + "-flight");
            projectile = flightPrefab
                ? Object.Instantiate(flightPrefab, transform) : Orb(0.11f);
            projectile.transform.position = start;
            PlayAnimation(projectile);
        } else if (e.kind == "ACcl" || e.kind == "ACcv" || e.kind == "ACps" || e.kind == "ACdc") {
            beam = gameObject.AddComponent<LineRenderer>(); beam.sharedMaterial = material; beam.useWorldSpace = true;
            beam.positionCount = 9;
        } else if (e.kind == "bullet" || e.kind == "light" || e.kind == "charge") {
            beam = gameObject.AddComponent<LineRenderer>(); beam.material = material; beam.positionCount = 2;
            beam.widthMultiplier = e.kind == "light" ? 0.14f : 0.035f; beam.useWorldSpace = true;
            beam.startColor = beam.endColor = Tint(e.kind);
        } else if (e.kind == "blood" || e.kind == "rain" || e.kind == "ACbz") {
            // Blood spawns 7 orbs at end that scatter upward and fall. The other kinds spawn 20
            // orbs 3 to 7 units above random points within the radius, falling at 13 units per
            // second.
            int count = e.kind == "blood" ? 7 : 20;
            for (int i = 0; i < count; i++) {
                var orb = Orb(e.kind == "blood" ? 0.055f : 0.035f);
                orb.transform.position = e.kind != "blood"
                    ? end + new Vector3(Random.Range(-e.radius, e.radius), Random.Range(3f, 7f), Random.Range(-e.radius, e.radius))
                    : end;
                particles.Add(orb.transform);
                velocity.Add(e.kind != "blood" ? new Vector3(0, -13, 0)
                    : new Vector3(Random.Range(-1.5f, 1.5f), Random.Range(0.5f, 2), Random.Range(-1.5f, 1.5f)));
            }
        } else if (e.kind != "shrapnel") {
            // Any other kind except shrapnel gets a ring of the event radius, or 0.65 when that is
            // zero. Nine orbs sit 40 degrees apart on a 0.6 circle; heal and mana orbs rise at
            // 1.8, the rest at 0.6.
            var ring = OnlineWorld.MakeRing("Эффект " + e.kind, e.radius > 0 ? e.radius : 0.65f, Tint(e.kind));
            ringMaterial = ring.sharedMaterial; ring.transform.SetParent(transform, false); ring.transform.localPosition = Vector3.down * 0.8f;
            for (int i = 0; i < 9; i++) {
                var orb = Orb(0.055f); orb.transform.position = end + Quaternion.Euler(0, i * 40, 0) * Vector3.right * 0.6f;
                particles.Add(orb.transform); velocity.Add(Vector3.up * (e.kind == "heal" || e.kind == "mana" ? 1.8f : 0.6f));
            }
        }
        // Начальная поза: стрела уже в пути на первом кадре.
        DrawFlight(0);
        // Only non-prefab events of the kinds mapped here play a cue; all other kinds stay silent.
        string cue = e.kind == "light" ? "holybolt" : e.kind == "stealth" ? "invisibilitytarget"
            : e.kind == "heal" || e.kind == "mana" ? "rejuvenationtarget1" : e.kind == "taunt" ? "taunt" : null;
        // Префаб умения сам проигрывает свой звук; повтор здесь дал бы двойной звук.
        var clip = spellFx || cue == null ? null : Resources.Load<AudioClip>("Audio/HeroEffects/" + cue);
        // Played at start, with volume scaled by the effects setting.
        if (clip) AudioSource.PlayClipAtPoint(clip, start, 0.55f * ClientSound.Effects);
    }

    /// <summary>
    /// Places the root for a prefab effect; it runs once from Initialize and every LateUpdate when
    /// followTarget is set.
    /// </summary>
    private void PositionSpell() {
        if (!spellFx) return;
        if (data.kind == "cleave") {
            // Рассечение разворачивается от точки удара героя в сторону цели.
            var fromPoint = new Vector3((float)data.fromX, world.Height((float)data.fromX, (float)data.fromZ), (float)data.fromZ);
            var facing = new Vector3((float)(data.x - data.fromX), 0, (float)(data.z - data.fromZ));
            // When the from and to points are under 0.01 apart, the source's rotation is used, or
            // identity without a source.
            transform.SetPositionAndRotation(fromPoint, facing.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(facing) : source ? source.transform.rotation : Quaternion.identity);
            spellFx.transform.localPosition = spellFx.anchor;
            return;
        }
        // Anchor priority: the source when atSource is set and it still exists, then the target,
        // then the ground at the event point.
        Vector3 at = spellFx.atSource && source ? source.transform.position
            : target ? target.position : new Vector3((float)data.x, world.Height((float)data.x, (float)data.z), (float)data.z);
        transform.position = at;
        spellFx.transform.localPosition = spellFx.anchor;
        spellFx.transform.localRotation = Quaternion.Euler(0, spellFx.yaw, 0);
        // Only atSource effects copy the source's rotation; others keep the root's current
        // rotation.
        if (spellFx.atSource && source)
            transform.rotation = source.transform.rotation;
    }

    private GameObject Orb(float size) {
        var orb = GameObject.CreatePrimitive(PrimitiveType.Sphere); orb.transform.SetParent(transform, false); orb.transform.localScale = Vector3.one * size;
        // The collider is disabled first because Destroy only takes effect at the end of the
        // frame.
        var collider = orb.GetComponent<Collider>(); collider.enabled = false; Destroy(collider);
        orb.GetComponent<Renderer>().sharedMaterial = material; return orb;
    }

    /// <summary>
    /// Unknown kinds fall to the orange default.
    /// </summary>
    private static Color Tint(string kind) {
        switch (kind) {
            case "ACbz": case "ACfn": case "ACf2": return new Color(0.4f, 0.85f, 1);
            case "ACcl": case "ACpu": return new Color(0.65f, 0.72f, 1);
            case "ACcv": case "ACwe": return new Color(0.12f, 0.83f, 0.8f);
            case "ACvs": case "ACdc": return new Color(0.35f, 1, 0.2f);
            case "ACps": case "ACcs": case "ACrd": case "ACad": return new Color(0.62f, 0.3f, 0.92f);
            case "Acan": return new Color(0.75f, 0.12f, 0.12f);
            case "blood": return new Color(0.6f, 0.01f, 0.02f);
            case "heal": return new Color(0.3f, 1, 0.3f);
            case "mana": case "stealth": return new Color(0.35f, 0.55f, 1);
            case "light": case "holy": return new Color(1, 0.92f, 0.5f);
            default: return new Color(1, 0.65f, 0.15f);
        }
    }

    /// <summary>
    /// States are set to loop only up to the first one whose name starts with Stand; states after
    /// it keep their wrap mode.
    /// </summary>
    private static void PlayAnimation(GameObject model) {
        var animation = model.GetComponentInChildren<Animation>();
        if (!animation) return;
        foreach (AnimationState state in animation) {
            state.wrapMode = WrapMode.Loop;
            if (state.name.StartsWith("Stand", System.StringComparison.OrdinalIgnoreCase)) { animation.Play(state.name); return; }
        }
    }

    /// <summary>
    /// Order matters: the prefab is re-placed first, then the ends are refreshed from target and
    /// source, and only then is the frame drawn and the lifetime checked. The execution order of
    /// 1100 runs this after scripts with lower order.
    /// </summary>
    private void LateUpdate() {
        float elapsed = Time.time - born;
        if (spellFx && spellFx.followTarget) PositionSpell();
        // When the target is gone or inactive, end keeps its last value.
        if (target && target.gameObject.activeInHierarchy)
            end = travelling || data.kind == "light" || data.kind == "charge" ? OnlineWorld.HeroAimPoint(target, end) : target.position + Vector3.up * 1.15f;
        if (source && (data.kind == "charge" || data.kind == "light")) start = source.WeaponPosition;
        // t is the fraction of lifetime spent: with a lifetime of 0.5 s and 0.25 s elapsed, t =
        // 0.5.
        float t = Mathf.Clamp01(elapsed / lifetime); DrawFlight(t);
        if (travelling && t >= 1) {
            if (!arrived) {
                arrived = true;
                // Объект уничтожается только в кадре после прибытия.
                arrivalFrame = Time.frameCount;
                // The sniper impact spawns once at arrival and is destroyed after 0.6 s.
                if (world.HeroSkillDefinition(data.skill)?.kind == "sniper") {
                    var impact = Resources.Load<GameObject>("HeroEffects/Skills/sniper-impact");
                    if (impact) Destroy(Object.Instantiate(impact, end, Quaternion.identity), 0.6f);
                }
            } else if (Time.frameCount > arrivalFrame) { Destroy(gameObject); return; }
        }
        else if (!travelling && elapsed >= lifetime) { Destroy(gameObject); return; }
        for (int i = 0; i < particles.Count; i++) if (particles[i]) {
            particles[i].position += velocity[i] * Time.deltaTime;
            // Blood orbs gain 7 units per second squared of downward speed; the others keep a
            // constant velocity.
            if (data.kind == "blood") velocity[i] += Vector3.down * 7 * Time.deltaTime;
        }
    }

    private void DrawFlight(float t) {
        if (projectile) {
            // Стрела летит по дуге высотой 0.25.
            Vector3 arc = data.kind == "arrow" ? Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.25f : Vector3.zero;
            projectile.transform.position = Vector3.Lerp(start, end, t) + arc;
            // Снаряд смотрит по касательной к дуге.
            var dir = (end - start) + (data.kind == "arrow"
                ? Vector3.up * (Mathf.Cos(t * Mathf.PI) * Mathf.PI * 0.25f) : Vector3.zero);
            // Because Lerp's derivative is end - start, dir is the exact tangent. The vertical
            // term is about 0.785 at t = 0, 0 at the peak and -0.785 at t = 1.
            if (dir.sqrMagnitude > 0.001f) projectile.transform.rotation = Quaternion.LookRotation(dir);
        }
        if (beam) {
            if (beam.positionCount == 9) {
                Vector3 axis = (end - start).normalized, side = Vector3.Cross(Vector3.up, axis).normalized;
                // Width shrinks linearly to 0.025 at t = 1, starting from 0.675 for ACcv and 0.175
                // otherwise.
                beam.widthMultiplier = (1 - t) * (data.kind == "ACcv" ? 0.65f : 0.15f) + 0.025f;
                for (int i = 0; i < 9; i++) {
                    // d runs from 0 to 1 in steps of 1/8, and c maps it to the range -1 to 1.
                    float d = i / 8f, c = d * 2 - 1;
                    Vector3 p = Vector3.Lerp(start, end, d);
                    if (data.kind == "ACcl") {
                        // sin(πd) is zero at d = 0 and d = 1, so the waving beam stays pinned to
                        // both ends.
                        p += side * (Mathf.Sin(i * 13.7f + t * 25) * 0.45f * Mathf.Sin(Mathf.PI * d));
                    }
                    if (data.kind == "ACcv") {
                        // The nine points form a bowed line centred on a point moving from start
                        // to end. Its half-width grows from 1 to radius, and its ends bend back
                        // along the axis by c²: at t = 0 the ends sit at start ± side minus one
                        // unit of axis.
                        p = Vector3.Lerp(start, end, t) + side * c * Mathf.Lerp(1f, data.radius, t) - axis * c * c;
                    }
                    beam.SetPosition(i, p);
                }
            } else if (data.kind == "bullet") {
                // Короткий след пули догоняет цель.
                beam.widthMultiplier = world.HeroSkillDefinition(data.skill)?.kind == "sniper" ? 0.095f : 0.035f;
                // The trail covers 0.14 of the path behind the head: at t = 0.5 it spans 0.36 to
                // 0.5.
                beam.SetPosition(0, Vector3.Lerp(start, end, Mathf.Max(0, t - 0.14f)));
                beam.SetPosition(1, Vector3.Lerp(start, end, t));
            }
            else {
                beam.SetPosition(0, start); beam.SetPosition(1, end);
                // Charge stays a thin line; light fades from 0.14 to 0 width as t reaches 1.
                beam.widthMultiplier = data.kind == "charge" ? 0.018f : 0.14f * (1 - t);
            }
        }
    }

    // В редакторе показывает радиус эффекта.
    private void OnDrawGizmosSelected() {
        if (data == null) return;
        Gizmos.color = Tint(data.kind);
        Gizmos.DrawWireSphere(transform.position, Mathf.Max(0.2f, data.radius));
    }

    private void OnDestroy() {
        // Orbs and the ring object go with this object as children; only the materials need
        // freeing here.
        if (ringMaterial) Object.Destroy(ringMaterial);
        if (material) Object.Destroy(material);
    }
}

/// <summary>Шрапнель: осколки падают в случайных точках области в течение emissionDuration.</summary>
public sealed class HeroShrapnelBurst : MonoBehaviour {
    /// <summary>
    /// rounds, height and speed set the count and are passed unchanged to each HeroFallingRound,
    /// along with impact, impactLifetime and tracer.
    /// </summary>
    [Min(1)] public int rounds = 9;
    [Min(1)] public float height = 6f;
    [Min(1)] public float speed = 16f;
    [Min(0.05f)] public float emissionDuration = 0.7f;
    [Min(0.05f)] public float impactLifetime = 1.2f;
    public GameObject impact;
    public Material tracer;
    private OnlineWorld world;
    private float radius, born;
    private int emitted;

    /// <summary>
    /// Until this runs, world stays null and Update emits nothing.
    /// </summary>
    public void Initialize(OnlineWorld owner, float areaRadius) {
        world = owner;
        radius = areaRadius;
        born = Time.time;
    }

    private void Update() {
        if (!world) return;
        // The first round is due at once, then one more every emissionDuration/rounds. With 9
        // rounds over 0.7 s, 5 are due at 0.35 s and all 9 by about 0.62 s.
        int due = Mathf.Min(rounds, 1 + Mathf.FloorToInt((Time.time - born) / emissionDuration * rounds));
        // The loop catches up on several rounds when a frame runs long.
        while (emitted < due) {
            emitted++;
            // Rounds land at uniform random points in a disc of the given radius, 0.08 above the
            // ground.
            Vector2 offset = Random.insideUnitCircle * radius;
            Vector3 at = transform.position + new Vector3(offset.x, 0f, offset.y);
            at.y = world.Height(at.x, at.z) + 0.08f;
            var round = new GameObject("Осколок шрапнели");
            // Parenting, with world position kept, ties the rounds' lifetime to the burst object.
            round.transform.SetParent(transform, true);
            round.AddComponent<HeroFallingRound>().Initialize(at, height, speed, impact, impactLifetime, tracer);
        }
    }

    private void OnDrawGizmosSelected() {
        Gizmos.color = Color.yellow;
        Gizmos.DrawRay(transform.position, Vector3.up * height);
    }
}
}
