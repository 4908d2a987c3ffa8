/*
 * Quest gathering node that lights up while its nodeId is in the static available set. A lit node
 * swaps to harvestMaterial, turns on a trigger collider sized to its renderer for picking and
 * shows a ring on the ground. SetAvailable replaces the set and refreshes every enabled node, and
 * nodes enabled later read the set in OnEnable, so it does not matter which runs first. Find
 * searches only enabled nodes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Obvera
{
    [AddComponentMenu("Obvera/Узел квестового сбора"), DisallowMultipleComponent]
    public sealed class QuestCrop : MonoBehaviour
    {
        /// <summary>
        /// Static, so the set and the enabled nodes are shared by every node for as long as the
        /// domain lives.
        /// </summary>
        readonly static HashSet<string> available = new HashSet<string>();
        readonly static HashSet<QuestCrop> enabledCrops = new HashSet<QuestCrop>();
        public string nodeId;
        public string resource = "wheat";
        public Material harvestMaterial;
        public AudioClip gatherSound;
        [Range(0, 1)] public float gatherVolume = .2f;
        [Range(.5f, 4f)] public float radius = 1.6f;
        Renderer cropRenderer;
        Material original;
        BoxCollider pick;
        LineRenderer marker;
        public bool Highlighted { get; private set; }
        /// <summary>
        /// True only for this node's own pick collider while it is highlighted.
        /// </summary>
        public bool CanPick(Collider collider) => Highlighted && collider == pick;
        public static QuestCrop Find(string id)
        {
            // Returns the first match in set order; with duplicate ids, which node comes back is
            // not fixed.
            foreach (QuestCrop crop in enabledCrops) if (crop.nodeId == id) return crop;
            return null;
        }

        void Awake()
        {
            cropRenderer = GetComponentInChildren<Renderer>();
            // Without a renderer, no pick collider is made and Highlight always returns early.
            if (!cropRenderer) return;
            original = cropRenderer.sharedMaterial;
            var pickObject = new GameObject("Выбор ресурса");
            pickObject.transform.SetParent(cropRenderer.transform, false);
            pick = pickObject.AddComponent<BoxCollider>();
            pick.isTrigger = true;
            pick.center = cropRenderer.localBounds.center;
            pick.size = cropRenderer.localBounds.size;
            pick.enabled = false;
        }

        void OnEnable()
        {
            enabledCrops.Add(this);
            Highlight(available.Contains(nodeId));
        }
        void OnDisable()
        {
            enabledCrops.Remove(this);
            Highlight(false);
        }
        void Highlight(bool value)
        {
            // Also does nothing without harvestMaterial, so such a node never lights up.
            if (value == Highlighted || !cropRenderer || !harvestMaterial) return;
            Highlighted = value;
            pick.enabled = value;
            cropRenderer.sharedMaterial = value ? harvestMaterial : original;
            // The ring is built on first highlight and reused after that.
            if (value && !marker) CreateMarker();
            if (marker) marker.enabled = value;
        }
        void CreateMarker()
        {
            // The ring radius is 0.88 of radius, e.g. 1.6 gives 1.408.
            marker = OnlineWorld.MakeRing("Метка квестового сбора", radius * .88f, new Color(1, .72f, .22f));
            marker.transform.SetParent(transform, false);
            marker.useWorldSpace = true;
            marker.widthMultiplier = .13f;
            // Heights come from a parent MapSurface or any MapSurface in the scene, otherwise from
            // the node's Y, then 0.08 is added. The points are fixed in world space at creation,
            // so moving the node later leaves the ring behind.
            MapSurface surface = GetComponentInParent<MapSurface>() ?? FindAnyObjectByType<MapSurface>();
            Vector3 c = transform.position;
            for (int i = 0; i < marker.positionCount; i++)
            {
                float a = i * Mathf.PI * 2 / marker.positionCount;
                float x = c.x + Mathf.Cos(a) * radius * .88f, z = c.z + Mathf.Sin(a) * radius * .88f;
                marker.SetPosition(i, new Vector3(x, (surface ? surface.Height(x, z) : c.y) + .08f, z));
            }
        }
        void OnDestroy()
        {
            // The ring's material is destroyed together with the node.
            if (marker) Destroy(marker.sharedMaterial);
        }

        public static void SetAvailable(string[] ids)
        {
            available.Clear();
            // A null ids array counts as empty and clears every highlight.
            available.UnionWith(ids ?? System.Array.Empty<string>());
            foreach (QuestCrop crop in enabledCrops) crop.Highlight(available.Contains(crop.nodeId));
        }
        void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.yellow;
            SanctuaryZone.DrawCircle(transform.position, radius);
        }
    }
}
