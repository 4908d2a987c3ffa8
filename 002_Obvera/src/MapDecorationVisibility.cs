/*
 * Prepares decorations in each client scene as it loads. PrepareScene is hooked to
 * SceneManager.sceneLoaded. It first batches forest through HarvestTree.BatchForest, then
 * statically batches unanimated doodad parts grouped by parent, 32-unit cell and material. For
 * map-object and building animations, it attaches this component to every skinned mesh. The
 * component widens the mesh's fixed bounds and makes the Animation cull by renderers. When a mesh
 * becomes visible again, the loop jumps to the time it would have reached had it kept playing, so
 * culled decorations do not resume out of phase.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Obvera
{
    /// <summary>
    /// Клиентская подготовка декораций карты: статический батчинг неанимированных
    /// doodads и анимация скинов только пока они видны, с подгонкой фазы цикла.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("")]
    internal sealed class MapDecorationVisibility : MonoBehaviour
    {
        Animation player;
        AnimationState state;
        /// <summary>
        /// The real time and clip time recorded at setup. Together they let OnBecameVisible work
        /// out the phase the loop would have reached.
        /// </summary>
        double startedAt;
        float initialTime;

        /// <summary>Подписывается на загрузку сцен.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            // Removing before adding keeps exactly one subscription even if registration runs
            // again.
            SceneManager.sceneLoaded -= PrepareScene;
            SceneManager.sceneLoaded += PrepareScene;
        }

        static void PrepareScene(Scene scene, LoadSceneMode mode)
        {
            // Loads outside play mode, and scenes WorldGraphics does not accept as client scenes,
            // are left untouched.
            if (!Application.isPlaying || !WorldGraphics.CanRender || !WorldGraphics.IsClientScene(scene))
                return;
            HarvestTree.BatchForest(scene);
            GameObject[] roots = scene.GetRootGameObjects();
            BatchStaticDecor(roots);
            foreach (GameObject root in roots)
            {
                foreach (Animation animation in root.GetComponentsInChildren<Animation>(true))
                {
                    // Только анимации объектов карты и построек; у WarcraftMapAnimation — лишь его собственный плеер.
                    WarcraftMapAnimation map = animation.GetComponentInParent<WarcraftMapAnimation>(true);
                    BuildingAnimation building = animation.GetComponentInParent<BuildingAnimation>(true);
                    // An Animation is skipped when it is not under a WarcraftMapAnimation or a
                    // BuildingAnimation and has no WarcraftMapObject of its own.
                    if (!map && !building && !animation.TryGetComponent(out WarcraftMapObject _))
                        continue;
                    if (!map || map.player == animation)
                    {
                    // The loop clip is taken from the map animation, else the building animation,
                    // else the Animation's default clip. With no name, the animation is skipped.
                    string clipName = map ? map.loop : building ? building.loop : animation.clip?.name;
                    if (string.IsNullOrEmpty(clipName))
                        continue;
                    AnimationState loop = animation[clipName];
                    // States that are missing or have zero length are skipped, because the resync
                    // takes the time modulo length.
                    if (loop == null || loop.length <= 0)
                        continue;
                    foreach (SkinnedMeshRenderer skin in animation.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        // The check for an existing component stops a skin from being configured
                        // twice when it sits under more than one handled Animation.
                        if (skin.sharedMesh && !skin.GetComponent<MapDecorationVisibility>())
                            skin.gameObject.AddComponent<MapDecorationVisibility>().Configure(skin, animation, loop);
                    }
                    }
                }
            }
        }

        static void BatchStaticDecor(GameObject[] roots)
        {
            // Example key: a cell at local (70, 0, -5) with material M falls into group (parent,
            // 2, -1, M), because 70/32 floors to 2 and -5/32 floors to -1.
            var groups = new Dictionary<(Transform parent, int x, int z, Material material), List<GameObject>>();
            var renderers = new List<MeshRenderer>();
            foreach (GameObject root in roots)
            {
                // The list is refilled for each root, and inactive objects are left out.
                root.GetComponentsInChildren(false, renderers);
                foreach (MeshRenderer renderer in renderers)
                {
                    // Parts already combined are never added to another batch.
                    if (!renderer.enabled || renderer.isPartOfStaticBatch)
                        continue;
                    Transform part = renderer.transform;
                    Transform cell = part.parent;
                    // Батчатся только части doodad под объектом `WarcraftMapObject`,
                    // у которых нет анимации.
                    if (!cell || !cell.parent
                        || !cell.TryGetComponent(out WarcraftMapObject placement)
                        || placement.category != "doodad"
                        // Ветряк — готовая `WarcraftMapAnimation`: статик его
                        // запечёт, и лопасти встанут.
                        || cell.TryGetComponent(out HarvestTree _)
                        || cell.TryGetComponent(out WarcraftMapAnimation _)
                        || cell.TryGetComponent(out BuildingAnimation _)
                        || renderer.GetComponentInParent<Animation>()
                        || renderer.GetComponentInParent<Animator>())
                        continue;
                    // Besides transparency, a part is kept out if it has a property block, its
                    // mesh is missing or unreadable, or the mesh has more than one submesh.
                    // Combining needs readable mesh data.
                    Material material = renderer.sharedMaterial;
                    // Прозрачные материалы должны оставаться отдельными MeshRenderer.
                    if (!material || material.renderQueue > (int)RenderQueue.GeometryLast || renderer.HasPropertyBlock()
                        || !part.TryGetComponent(out MeshFilter filter) || !filter.sharedMesh
                        || !filter.sharedMesh.isReadable || filter.sharedMesh.subMeshCount != 1)
                        continue;
                    // Комбинированный меш обязан остаться в одном родителе и в
                    // своём 32 м регионе, а каждая клетка — в прежнем материале.
                    Vector3 local = cell.localPosition;
                    var key = (cell.parent, Mathf.FloorToInt(local.x / 32), Mathf.FloorToInt(local.z / 32), material);
                    if (!groups.TryGetValue(key, out List<GameObject> parts))
                        groups.Add(key, parts = new List<GameObject>());
                    parts.Add(renderer.gameObject);
                }
            }
            foreach (var group in groups)
            {
                // Groups of one are left as they are. The shared parent of the cells becomes the
                // static batch root.
                if (group.Value.Count > 1)
                    StaticBatchingUtility.Combine(group.Value.ToArray(), group.Key.parent.gameObject);
            }
        }

        /// <summary>
        /// Runs once per skin from PrepareScene. It records the loop and its start, then replaces
        /// the renderer's bounds with a fixed world-space box.
        /// </summary>
        void Configure(SkinnedMeshRenderer skin, Animation animation, AnimationState loop)
        {
            player = animation;
            state = loop;
            startedAt = Time.timeAsDouble;
            initialTime = loop.time;

            Bounds local = skin.sharedMesh.bounds;
            Matrix4x4 matrix = skin.transform.localToWorldMatrix;
            // All eight corners of the local bounds are transformed, so the box stays correct
            // under rotation and scale. Bits 0, 1 and 2 of i choose max x, y and z.
            Bounds world = new Bounds(matrix.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3(
                    (i & 1) == 0 ? local.min.x : local.max.x,
                    (i & 2) == 0 ? local.min.y : local.max.y,
                    (i & 4) == 0 ? local.min.z : local.max.z);
                world.Encapsulate(matrix.MultiplyPoint3x4(corner));
            }
            // Текущие границы скина учитывают смещение анимацией и добавляются к расчётным.
            Bounds clipBounds = skin.bounds;
            if (clipBounds.size.sqrMagnitude > 0)
                world.Encapsulate(clipBounds);
            // The size grows on every axis by 4 plus the length of the extents. Extents of (3, 4,
            // 0) add 9.
            world.Expand(4 + world.extents.magnitude);

            // With off-screen updates disabled, these fixed bounds alone decide visibility, so
            // they must cover every animated pose.
            skin.updateWhenOffscreen = false;
            skin.bounds = world;
            // Анимация обновляется, только пока виден хотя бы один рендерер.
            player.cullingType = AnimationCullingType.BasedOnRenderers;
        }

        void OnBecameVisible()
        {
            if (!player || !player.isActiveAndEnabled || state == null || !state.enabled)
                return;
            // Only looping playback is resynced. A state counts as looping if its own wrap mode,
            // the player's wrap mode or the clip says so.
            if (state.wrapMode != WrapMode.Loop && player.wrapMode != WrapMode.Loop && !state.clip.isLooping)
                return;
            double elapsed = Time.timeAsDouble - startedAt;
            // Example: a state that was at 1 s in a 4 s loop, seen again 10 s later at speed 1,
            // moves to 11 % 4 = 3 s.
            state.time = (float)((initialTime + elapsed * state.speed) % state.length);
            // Sampling applies the pose at once, so the first visible frame is already in phase.
            player.Sample();
        }
    }
}
