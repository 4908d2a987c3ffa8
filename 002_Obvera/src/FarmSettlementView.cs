/*
 * Keeps the farm scene in step with server snapshots. SetBuildings rebuilds only the building
 * models whose placement, template, turns or finished rank changed, keyed by "plotId/slot". For
 * each one it records world bounds and, while it is unfinished, a timer anchor for its plot.
 * Highlight and the placement preview reuse those bounds and the same model builder. ApplyWalkers
 * matches villager instances to snapshot entries by array index, and Update eases them toward the
 * latest targets every frame. SetBuildings must run before ApplyWalkers creates villagers, because
 * the shop catalog that supplies their prefabs is stored only there.
 */
#nullable disable
using Obvera.Dedicated;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Obvera
{
/// <summary>Отображает подтверждённые сервером строения, поля, стада и жителей фермы.</summary>
public sealed class FarmSettlementView : MonoBehaviour
{
    /// <summary>
    /// Model containers keyed by "plotId/slot". The same key is used in buildingBounds and shown,
    /// and all three are updated together.
    /// </summary>
    readonly Dictionary<string, GameObject> buildings = new Dictionary<string, GameObject>();
    readonly Dictionary<string, Bounds> buildingBounds = new Dictionary<string, Bounds>();
    /// <summary>
    /// walkers, animations, idleClips and targets are parallel arrays, indexed like the last walker
    /// snapshot.
    /// </summary>
    Transform[] walkers = Array.Empty<Transform>();
    Animation[] animations = Array.Empty<Animation>();
    string[] idleClips = Array.Empty<string>();
    FarmWalker[] targets = Array.Empty<FarmWalker>();
    /// <summary>
    /// Keyed by plot id alone, so a plot has at most one timer anchor, present only while one of
    /// its buildings is unfinished.
    /// </summary>
    readonly Dictionary<string, Vector3> timerAnchors = new Dictionary<string, Vector3>();
    /// <summary>
    /// Last rendered state per key. It is compared with the incoming state so unchanged models are
    /// not rebuilt.
    /// </summary>
    readonly Dictionary<string, (string id, string template, int turns, int rank)> shown = new Dictionary<string, (string, string, int, int)>();
    FarmShopCatalog catalog;
    LineRenderer selectionRing;
    FarmBuilding highlighted;

    /// <summary>Рассчитанные границы стоящей модели строения или поля.</summary>
    public bool TryGetBounds(FarmBuilding building, out Bounds bounds) => buildingBounds.TryGetValue(building.plotId + "/" + building.slot, out bounds);
    public bool TryGetTimerAnchor(string plotId, out Vector3 anchor) => timerAnchors.TryGetValue(plotId, out anchor);

    public void SetBuildings(FarmShopCatalog shop, FarmBuilding[] confirmed, FarmPlotOffer[] owned, double utc)
    {
        catalog = shop;
        var removed = new HashSet<string>(buildings.Keys);
        foreach (var e in confirmed)
        {
            string key = e.plotId + "/" + e.slot;
            removed.Remove(key);
            bool finished = e.Ready(utc);
            // Rank counts as 0 until the building is ready. Rank changes under construction
            // therefore keep the scaffold, while finishing or a later rank change forces a
            // rebuild.
            var incoming = (e.PlacementId, e.templateId, e.quarterTurns, finished ? e.Rank : 0);
            if (shown.TryGetValue(key, out var old) && old == incoming)
                continue;
            // If the plot is not among the owned offers, the key has already left removed. Any
            // existing model then stays as it was, and nothing new is cached.
            var plot = Array.Find(owned, p => p.id == e.plotId);
            if (plot == null)
                continue;
            if (buildings.TryGetValue(key, out var o))
            {
                o.SetActive(false);
                Destroy(o);
            }
            // Unfinished buildings all use the shared construction model.
            var model = CreateModel(e.templateId, !finished);
            PositionModel(model, e.templateId, plot.PlacedX(e.IsField, e.slot), plot.PlacedZ(e.IsField, e.slot), plot.size, finished, e.quarterTurns);
            var template = catalog.houses.Find(h => h.id == e.templateId);
            if (finished && template != null && template.type == FarmBuildingType.Livestock && template.animal)
                ShowHerd(model.transform, template.animal, e.Rank, plot.size);
            // Bounds are measured after the herd is added, so they cover the animals as well;
            // Highlight and the timer anchor both use them.
            var renderers = model.GetComponentsInChildren<Renderer>();
            var bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
            buildingBounds[key] = bounds;
            // The anchor sits at the top of the bounds on their far Z face, centred on X. A finished
            // building hands it to another unfinished building of the plot, if one stands.
            if (!finished) timerAnchors[e.plotId] = new Vector3(bounds.center.x, bounds.max.y, bounds.max.z);
            else if (Array.Find(confirmed, b => b.plotId == e.plotId && !b.Ready(utc)) is { } busy && buildingBounds.TryGetValue(busy.plotId + "/" + busy.slot, out var site)) timerAnchors[e.plotId] = new Vector3(site.center.x, site.max.y, site.max.z);
            else timerAnchors.Remove(e.plotId);
            buildings[key] = model;
            shown[key] = incoming;
        }
        // Keys still in this set were absent from the snapshot, so their models, bounds and cached
        // state are all discarded.
        foreach (var id in removed)
        {
            var o = buildings[id];
            o.SetActive(false);
            Destroy(o);
            buildings.Remove(id);
            buildingBounds.Remove(id);
            shown.Remove(id);
        }
        // Drops anchors for every plot that has no unfinished building in the snapshot, which also
        // covers plots skipped above. ToArray copies the keys before the dictionary is changed.
        foreach (var id in timerAnchors.Keys.Where(id => !confirmed.Any(b => b.plotId == id && !b.Ready(utc))).ToArray())
            timerAnchors.Remove(id);
    }

    /// <summary>Подсвечивает строение кольцом по внешнему габариту модели.</summary>
    public void Highlight(FarmBuilding building)
    {
        // The comparison is by reference, so a new object for the same building re-measures the
        // bounds and moves the ring.
        if (building == highlighted)
            return;
        highlighted = building;
        if (building == null || !TryGetBounds(building, out var bounds))
        {
            if (selectionRing) selectionRing.gameObject.SetActive(false);
            return;
        }
        // The ring is created once; after that it is only shown, hidden, scaled and moved.
        if (!selectionRing)
        {
            selectionRing = OnlineWorld.MakeRing("Выбранная постройка", 1, new Color(0.42f, 1, 0.2f));
            selectionRing.transform.SetParent(transform, false);
            selectionRing.widthMultiplier = 0.13f;
        }
        selectionRing.gameObject.SetActive(true);
        // The ring is 24% wider than the bounds plus a 0.2 margin: extents of 2 by 1.5 give a
        // scale of 2.68 by 2.06.
        selectionRing.transform.localScale = new Vector3(bounds.extents.x * 1.24f + 0.2f, 1, bounds.extents.z * 1.24f + 0.2f);
        selectionRing.transform.position = new Vector3(bounds.center.x, 0.12f, bounds.center.z);
    }

    /// <summary>Показывает серверное количество животных у готового дома. Копии строятся по одному префабу.</summary>
    private static void ShowHerd(Transform root, GameObject prefab, int count, float plotSize)
    {
        // Фигурки выстраиваются в ряд перед домом. Масштаб считается по габариту вместе с дочерними мешами.
        float spacing = Mathf.Min(1.25f, plotSize * 0.18f);
        // With a plot size of 5, spacing is 0.9. Three animals get X offsets of -0.9, 0 and 0.9
        // and stand 1.95 units toward minus Z, each turned 27 degrees more than the last from a 20
        // degree start.
        for (int i = 0; i < count; i++)
        {
            var animal = Instantiate(prefab, root);
            var position = root.position + root.rotation * new Vector3((i - (count - 1) * .5f) * spacing, 0, -Mathf.Min(plotSize * .39f, 3.3f));
            animal.transform.SetPositionAndRotation(position, root.rotation * Quaternion.Euler(0, 20 + i * 27, 0));
            var renderers = animal.GetComponentsInChildren<Renderer>();
            var b = renderers[0].bounds; foreach (var r in renderers) b.Encapsulate(r.bounds);
            // Each animal is scaled so the larger side of its footprint equals the spacing; the
            // 0.001 floor avoids dividing by zero for a flat model.
            float factor = spacing / Mathf.Max(.001f, b.size.x, b.size.z);
            animal.transform.localScale *= factor;
            // Shifts the scaled model so the bottom centre of its bounds, rather than its pivot,
            // lands on the row position.
            animal.transform.position = position - (new Vector3(b.center.x, b.min.y, b.center.z) - position) * factor;
            var anim = animal.GetComponentInChildren<Animation>();
            // Only the first clip whose name starts with "Stand" is looped; an animal without one
            // is not animated.
            if (anim) foreach (AnimationState state in anim) if (state.name.StartsWith("Stand", StringComparison.OrdinalIgnoreCase)) { state.wrapMode = WrapMode.Loop; anim.Play(state.name); break; }
        }
    }

    GameObject CreateModel(string id, bool construction)
    {
        // Only the literal id "field" selects the field model.
        bool field = id == "field";
        var template = catalog.houses.Find(h => h.id == id);
        // Construction takes priority over field. A template without a model, or an unknown id,
        // falls back to the default house.
        var source = construction ? catalog.construction : field ? catalog.field : template?.model ?? catalog.defaultHouse;
        var container = new GameObject(source.name);
        // Модель нормируется внутри контейнера по габариту рендереров: основание в нуле, ширина в единицу.
        container.transform.SetParent(transform, false);
        var model = Instantiate(source, container.transform);
        if (!field && !construction && source == catalog.defaultHouse) model.transform.Rotate(Vector3.up, -90, Space.Self);
        var renderers = model.GetComponentsInChildren<Renderer>();
        var bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
        // Example: a source 4 wide, 2 deep and 3 tall gives factor 4, so the normalized model is 1
        // wide, 0.5 deep and 0.75 tall. The 0.01 floor keeps a degenerate footprint from dividing
        // by zero.
        float factor = Mathf.Max(.01f, bounds.size.x, bounds.size.z);
        Vector3 center = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        // The pivot offset is divided by the same factor as the scale, which puts the bottom
        // centre of the bounds at the container origin.
        model.transform.localPosition = (model.transform.position - center) / factor;
        model.transform.localScale /= factor;
        if (!construction && template != null) model.transform.localPosition -= Vector3.up * template.foundationDepth; // Основание уходит в землю.
        return container;
    }

    static void PositionModel(GameObject obj, string templateId, float x, float z, float plotSize, bool showFinishedModel, int quarterTurns)
    {
        // A finished warehouse may reach 7.5 units and everything else 5, both capped at 90% of
        // the plot. A plot of 6 gives 5 for a house and 5.4 for a warehouse.
        float maxSize = showFinishedModel && templateId == "warehouse" ? 7.5f : 5;
        float scale = Mathf.Min(maxSize, plotSize * 0.9f);
        // Fields are stretched instead. A plot of 6 gives 1.84 across and up and 2.76 along Z,
        // since the model was normalized to width 1.
        float field = plotSize * 0.92f / 3, fieldDepth = plotSize * 0.92f / 2;
        obj.transform.localScale = templateId == "field" ? new Vector3(field, field, fieldDepth) : Vector3.one * scale;
        obj.transform.SetPositionAndRotation(new Vector3(x, 0.035f, z), Quaternion.Euler(0, quarterTurns * 90f, 0));
    }

    readonly List<Material> ghostMaterials = new List<Material>();
    GameObject ghost;
    string ghostTemplate;
    bool? ghostValid;
    Shader ghostShader;

    public void Preview(string id, float x, float z, float plotSize, bool valid, int quarterTurns = 0)
    {
        // The ghost model and its materials are rebuilt only when the template id changes; moves
        // and validity changes reuse them.
        if (ghostTemplate != id)
        {
            ClearPreview();
            ghostTemplate = id;
            ghost = CreateModel(id, false);
            if (!ghostShader) ghostShader = Resources.Load<Shader>("FarmPlacement");
            // Призрак не отбрасывает и не принимает тени.
            foreach (var r in ghost.GetComponentsInChildren<Renderer>())
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                var materials = r.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    var source = materials[i];
                    // Материалы заменяются шейдером призрака; основная текстура переносится из исходного материала.
                    var ghostMaterial = new Material(ghostShader);
                    if (source)
                    {
                        // The texture slot is looked up in the order baseColorTexture, _BaseMap,
                        // _MainTex. If the source has none of them, the ghost material stays
                        // untextured.
                        string textureSlot = source.HasProperty("baseColorTexture") ? "baseColorTexture" : source.HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
                        if (source.HasProperty(textureSlot))
                        {
                            ghostMaterial.mainTexture = source.GetTexture(textureSlot);
                            ghostMaterial.mainTextureScale = source.GetTextureScale(textureSlot);
                            ghostMaterial.mainTextureOffset = source.GetTextureOffset(textureSlot);
                        }
                    }
                    ghostMaterials.Add(ghostMaterial);
                    materials[i] = ghostMaterial;
                }
                // sharedMaterials returns a copy of the array, so the edited array must be
                // assigned back.
                r.sharedMaterials = materials;
            }
        }
        // ghostValid starts as null, so the first call after a rebuild always applies a tint.
        if (ghostValid != valid)
        {
            ghostValid = valid;
            var c = valid ? new Color(.54f, 1, .68f, .57f) : new Color(1, .28f, .22f, .48f);
            foreach (var m in ghostMaterials) m.color = c;
        }
        // The preview is always sized as a finished model, so a warehouse ghost uses the larger
        // warehouse size.
        ghost.SetActive(true); PositionModel(ghost, id, x, z, plotSize, true, quarterTurns);
    }

    /// <summary>
    /// Keeps the model and materials, so the next Preview with the same id reuses them.
    /// </summary>
    public void HidePreview() { if (ghost) ghost.SetActive(false); }

    /// <summary>Полная отмена: не только прячет призрака, но и уничтожает его модель и материалы.</summary>
    public void ClearPreview()
    {
        if (ghost) { ghost.SetActive(false); Destroy(ghost); }
        foreach (var m in ghostMaterials) Destroy(m);
        // Clearing ghostTemplate forces the next Preview to build a fresh model.
        ghostMaterials.Clear(); ghost = null; ghostTemplate = null; ghostValid = null;
    }

    void OnDestroy()
    {
        ClearPreview();
        // Also destroys the selection ring's shared material, which is not removed together with
        // the ring's GameObject.
        if (selectionRing) Destroy(selectionRing.sharedMaterial);
    }

    public void ApplyWalkers(FarmWalker[] snapshot)
    {
        var oldTargets = targets;
        // A null snapshot counts as empty and removes every villager.
        targets = snapshot ?? Array.Empty<FarmWalker>();
        int old = walkers.Length;
        // Instances past the new length are destroyed before the arrays shrink; otherwise their
        // references would be lost.
        for (int i = targets.Length; i < old; i++) if (walkers[i]) Destroy(walkers[i].gameObject);
        if (old != targets.Length) { Array.Resize(ref walkers, targets.Length); Array.Resize(ref animations, targets.Length); Array.Resize(ref idleClips, targets.Length); }
        for (int i = 0; i < targets.Length; i++)
        {
            var w = targets[i];
            // An index keeps its instance while the model index there is unchanged, so villagers
            // are matched by position in the snapshot, not by identity.
            if (i < old && oldTargets[i].model == w.model) continue;
            if (walkers[i]) { walkers[i].gameObject.SetActive(false); Destroy(walkers[i].gameObject); }
            // w.model indexes catalog.villagers, which comes from the last SetBuildings call.
            var obj = Instantiate(catalog.villagers[w.model], transform);
            obj.name = "Житель фермы — " + catalog.villagers[w.model].name;
            walkers[i] = obj.transform;
            walkers[i].SetPositionAndRotation(new Vector3(w.x, 0.07f, w.z), Quaternion.Euler(0, w.yaw + 90, 0));
            var anim = obj.GetComponentInChildren<Animation>();
            animations[i] = anim;
            idleClips[i] = null;
            // Remembers the first clip whose name starts with "Stand"; null means the idle state
            // has no clip.
            if (anim) foreach (AnimationState state in anim) if (state.name.StartsWith("Stand", StringComparison.OrdinalIgnoreCase)) { idleClips[i] = state.name; break; }
        }
        // Не запускать повторный Play для каждого сетевого кадра: иначе анимация бесконечно стартует заново.
        for (int i = 0; i < targets.Length; i++)
        {
            var w = targets[i];
            var obj = walkers[i].gameObject;
            if (w.activity == FarmWalkerActivity.Inside)
            {
                if (obj.activeSelf) obj.SetActive(false);
                continue;
            }
            // Телепорт и новый поворот срабатывают только при появлении жителя или скачке цели дальше 1,25 м;
            // остальное движение между точками сглаживается в Update.
            var target = new Vector3(w.x, 0.07f, w.z);
            // A jump of more than 1.25 units (compared squared, as 1.5625) snaps the villager into
            // place. Smaller moves are left to Update.
            bool routeChanged = !obj.activeSelf || (walkers[i].position - target).sqrMagnitude > 1.25f * 1.25f;
            if (routeChanged) { walkers[i].SetPositionAndRotation(target, Quaternion.Euler(0, w.yaw + 90, 0)); obj.SetActive(true); }
            var anim = animations[i];
            if (!anim) continue;
            // В бездействии играет стоячий клип, иначе — "Walk".
            string clip = w.activity == FarmWalkerActivity.Idle ? idleClips[i] : "Walk";
            // When no suitable clip exists, any running animation is stopped.
            if (clip == null || !anim.GetClip(clip)) { if (anim.isPlaying) anim.Stop(); continue; }
            // Work reuses the Walk clip at 0.6 speed, cross-faded over 0.15 seconds.
            anim[clip].speed = w.activity == FarmWalkerActivity.Work ? .6f : 1;
            if (!anim.IsPlaying(clip)) { anim[clip].wrapMode = WrapMode.Loop; anim.CrossFade(clip, .15f); }
        }
    }

    /// <summary>Плавно двигает видимых жителей к целевой точке и поворачивает их по серверному направлению.</summary>
    void Update()
    {
        // This smoothing does not depend on frame rate. At 60 frames per second alpha is about
        // 0.21, and after one second about e^-14 of the gap remains.
        float alpha = 1 - Mathf.Exp(-14 * Time.deltaTime);
        for (int i = 0; i < walkers.Length; i++)
        {
            var target = targets[i];
            // Hidden villagers keep their last pose and are not moved.
            if (target.activity == FarmWalkerActivity.Inside)
                continue;
            walkers[i].position = Vector3.Lerp(walkers[i].position, new Vector3(target.x, .07f, target.z), alpha);
            // The +90 degree yaw offset matches the one used when villagers are placed.
            walkers[i].rotation = Quaternion.Slerp(walkers[i].rotation, Quaternion.Euler(0, target.yaw + 90, 0), alpha);
        }
    }
}
}
