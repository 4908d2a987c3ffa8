using System.Collections.Generic;
using Obvera.Dedicated;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Obvera
{
[AddComponentMenu("Obvera/Ресурс — дерево")]
public sealed class HarvestTree : MonoBehaviour
{
    public static readonly Dictionary<string, HarvestTree> Instances = new Dictionary<string, HarvestTree>();
    public string nodeId; public string resource = "wood"; public float approachRadius = 2.4f;
    [Range(0, 9)] public int variation;
    Renderer[] original; GameObject animated; Animation animationPlayer; AudioSource source;
    static AudioClip[] hits;
    void Awake()
    {
        original = GetComponentsInChildren<Renderer>();
        if (original.Length == 0) return;
        Bounds bounds = default(Bounds); bool first = true;
        foreach (Renderer r in original)
        {
            Bounds b = r.bounds;
            for (int a = 0; a < 8; a++)
            {
                Vector3 sign = new Vector3((a & 1) == 0 ? -1 : 1, (a & 2) == 0 ? -1 : 1, (a & 4) == 0 ? -1 : 1);
                Vector3 local = transform.InverseTransformPoint(b.center + Vector3.Scale(b.extents, sign));
                if (first) { bounds = new Bounds(local, Vector3.zero); first = false; } else { bounds.Encapsulate(local); }
            }
        }
        GameObject click = new GameObject("Выбор дерева"); click.layer = 0;
        click.transform.SetParent(transform, false);
        BoxCollider collider = click.AddComponent<BoxCollider>(); collider.isTrigger = true;
        collider.center = bounds.center; collider.size = bounds.size;
    }
    void OnEnable() { if (Application.isPlaying && !string.IsNullOrEmpty(nodeId)) Instances[nodeId] = this; }
    void OnDisable()
    {
        HarvestTree existing;
        if (Instances.TryGetValue(nodeId ?? "", out existing) && existing == this) Instances.Remove(nodeId);
        if (!animated) return; CancelInvoke("RestoreTree"); RestoreTree();
    }
    internal static void BatchForest(Scene scene)
    {
        // Layout is already world-aligned: grouping it by real parent keeps the culling detail too.
        var cells = new Dictionary<(Transform parent, int x, int z), List<GameObject>>();
        foreach (HarvestTree tree in Instances.Values)
        {
            if (!tree || tree.gameObject.scene != scene || !tree.transform.parent) continue;
            Vector3 p = tree.transform.localPosition;
            var cell = (tree.transform.parent, Mathf.FloorToInt(p.x / 32f), Mathf.FloorToInt(p.z / 32f));
            foreach (Renderer renderer in tree.original)
            {
                MeshRenderer meshRenderer = renderer as MeshRenderer; MeshFilter filter;
                if (meshRenderer == null || !meshRenderer.enabled || meshRenderer.isPartOfStaticBatch ||
                    !meshRenderer.TryGetComponent(out filter) || !filter.sharedMesh || !filter.sharedMesh.isReadable) continue;
                List<GameObject> list;
                if (!cells.TryGetValue(cell, out list)) { list = new List<GameObject>(); cells.Add(cell, list); }
                list.Add(meshRenderer.gameObject);
            }
        }
        // Live harvesting may transiently deactivate a tree, making a static batch illegal.
        // Group only fully active variants, never changing existing static tree entries.
        foreach (KeyValuePair<(Transform parent, int x, int z), List<GameObject>> cell in cells)
            if (cell.Value.Count > 1) StaticBatchingUtility.Combine(cell.Value.ToArray(), cell.Key.parent.gameObject);
    }
    public void Hit(bool playSound = true)
    {
        if (!source) { source = gameObject.AddComponent<AudioSource>(); source.playOnAwake = false;
            source.spatialBlend = .55f; source.minDistance = 18f; source.maxDistance = 85f;
            source.rolloffMode = AudioRolloffMode.Linear; source.volume = .85f; source.dopplerLevel = 0f;
            ClientSound.Bind(source, ClientSound.Channel.Effects); }
        if (hits == null) hits = Resources.LoadAll<AudioClip>("Audio/Work/Chop");
        if (playSound && hits.Length != 0) source.PlayOneShot(hits[Random.Range(0, hits.Length)]);
        if (!animated)
        {
            GameObject prefab = Resources.Load<GameObject>("WorkModels/WorkTree" + variation + "/WorkTree" + variation);
            if (!prefab) return;
            animated = Object.Instantiate(prefab, transform); animated.name = "Оригинальная анимация stand hit";
            animationPlayer = animated.GetComponentInChildren<Animation>();
        }
        foreach (Renderer r in original) if (r) r.enabled = false;
        animated.SetActive(true);
        if (animationPlayer && animationPlayer["stand hit"] != null)
        {
            animationPlayer["stand hit"].wrapMode = WrapMode.Once;
            animationPlayer["stand hit"].time = 0; animationPlayer.Play("stand hit");
        }
        CancelInvoke("RestoreTree"); Invoke("RestoreTree", .4f);
    }
    void RestoreTree()
    {
        if (!animated || !animated.activeSelf) return;
        animated.SetActive(false); foreach (Renderer r in original) if (r) r.enabled = true;
    }
#if UNITY_EDITOR
    void OnDrawGizmosSelected() { Gizmos.color = Color.green; SanctuaryZone.DrawCircle(transform.position, approachRadius); }
#endif
}
}
