/*
 * Supports clicking and placing townspeople, and defines the chat data exchanged with the server.
 * NpcClickTarget finds where a ray meets an NPC model's visible triangles after Initialize has
 * given it the model's renderers, reusing one vertex list, one index list and one baked mesh
 * across every call. NpcPlacement and NpcHome exist for editing: the placement marker switches
 * itself off when play starts and only draws gizmos, and the home draws its entrance when
 * selected. The catalog, chat event and chat intent classes are plain serializable data with no
 * behaviour beyond their defaults.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Obvera
{
    /// <summary>
    /// Triangle-accurate click surface for an NPC model. Its own colliders are switched off; opaque and alpha-clipped
    /// submeshes are tested against the ray, transparent ones (render queue 3000 and above) are skipped.
    /// </summary>
    public sealed class NpcClickTarget : MonoBehaviour
    {
        /// <summary>
        /// Scratch buffers that GetVertices and GetTriangles refill on every Raycast, so repeated
        /// tests reuse the same lists instead of allocating new ones.
        /// </summary>
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<int> indices = new List<int>();
        /// <summary>
        /// Stays null until Initialize runs, and Raycast returns false while it is null.
        /// </summary>
        Renderer[] surfaces;
        /// <summary>
        /// One mesh shared by every skinned renderer, rebaked on each test so the hit follows the
        /// current animated pose; OnDestroy releases it.
        /// </summary>
        Mesh baked;

        public void Initialize(GameObject model)
        {
            // Inactive children are included, so renderers that become active later are still
            // tested, because Raycast checks activeInHierarchy at test time.
            surfaces = model.GetComponentsInChildren<Renderer>(true);
            // Colliders are turned off so physics raycasts no longer find the model, and this
            // triangle test decides clicks instead.
            foreach (Collider collider in model.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        }

        /// <summary>
        /// Returns the nearest hit closer than limit, and distance stays at limit when nothing is
        /// hit. The ray is moved into each renderer's local space without renormalizing the
        /// direction, so the ray parameter found there equals the world distance, and hits on
        /// renderers with different scales compare correctly.
        /// </summary>
        public bool Raycast(Ray ray, float limit, out float distance)
        {
            distance = limit;
            bool hit = false;
            if (!isActiveAndEnabled || surfaces == null) return false;
            foreach (Renderer renderer in surfaces)
            {
                // The bounds test rejects renderers the ray misses before any mesh data is read.
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy || !renderer.bounds.IntersectRay(ray)) continue;
                Mesh mesh;
                if (renderer is SkinnedMeshRenderer skinned)
                {
                    if (baked == null) baked = new Mesh { name = "NPC click surface", hideFlags = HideFlags.DontSave };
                    skinned.BakeMesh(baked);
                    mesh = baked;
                }
                else
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    mesh = filter == null ? null : filter.sharedMesh;
                    // Meshes that are not readable cannot return vertex data at runtime, so they
                    // are skipped and can never be clicked.
                    if (mesh == null || !mesh.isReadable) continue;
                }

                Material[] materials = renderer.sharedMaterials;
                mesh.GetVertices(vertices);
                // The ray is moved into local space so that only two values are transformed, not
                // every vertex.
                Matrix4x4 toLocal = renderer.transform.worldToLocalMatrix;
                Vector3 origin = toLocal.MultiplyPoint3x4(ray.origin);
                Vector3 direction = toLocal.MultiplyVector(ray.direction);
                for (int subMesh = 0; subMesh < mesh.subMeshCount; subMesh++)
                {
                    // A submesh with no material, for example when there are more submeshes than
                    // materials, is skipped.
                    Material material = materials.Length > subMesh ? materials[subMesh] : null;
                    if (material == null || material.renderQueue >= 3000 || mesh.GetTopology(subMesh) != MeshTopology.Triangles) continue;
                    mesh.GetTriangles(indices, subMesh);
                    // The loop steps three indices at a time, and the condition keeps a trailing
                    // partial triangle from reading past the list.
                    for (int index = 0; index + 2 < indices.Count; index += 3)
                    {
                        Vector3 a = vertices[indices[index]];
                        Vector3 edgeAb = vertices[indices[index + 1]] - a;
                        Vector3 edgeAc = vertices[indices[index + 2]] - a;
                        Vector3 p = Vector3.Cross(direction, edgeAc);
                        float determinant = Vector3.Dot(edgeAb, p);
                        // A near-zero determinant means the ray runs parallel to the triangle's
                        // plane. The sign is not checked, so the triangle is hit from both faces.
                        if (Mathf.Abs(determinant) < 0.0000001f) continue;
                        Vector3 t = origin - a;
                        float u = Vector3.Dot(t, p) / determinant;
                        // u and v are barycentric coordinates, and a point outside 0 to 1 or with
                        // u + v above 1 lies outside the triangle. For example, u = 0.6 and v =
                        // 0.5 sum to 1.1, so that triangle is rejected.
                        if (u < 0f || u > 1f) continue;
                        Vector3 q = Vector3.Cross(t, edgeAb);
                        float v = Vector3.Dot(direction, q) / determinant;
                        if (v < 0f || u + v > 1f) continue;
                        float hitDistance = Vector3.Dot(edgeAc, q) / determinant;
                        // A negative distance lies behind the ray's origin. Because distance
                        // starts at limit, only hits closer than both limit and every earlier hit
                        // are kept.
                        if (hitDistance >= 0f && hitDistance < distance)
                        {
                            distance = hitDistance;
                            hit = true;
                        }
                    }
                }
            }
            return hit;
        }

        void OnDestroy()
        {
            // Destroy cannot be used outside play mode, so DestroyImmediate is called in the
            // editor.
            if (baked != null) { if (Application.isPlaying) Destroy(baked); else DestroyImmediate(baked); }
        }
    }

    /// <summary>Дом NPC: ID дома и точка входа, которая показывается в редакторе.</summary>
    [AddComponentMenu("Obvera/Дом NPC")]
    public sealed class NpcHome : MonoBehaviour
    {
        [InspectorName("Доп. ID дома")] public string houseId;
        [InspectorName("Вход в дом (на свободной земле)")] public Transform entrance;
        /// <summary>
        /// Draws only while selected and only when an entrance is set: a sphere at the entrance and
        /// a line from the house to it.
        /// </summary>
        void OnDrawGizmosSelected()
        {
            if (entrance == null) return;
            Gizmos.color = new Color(1f, 0.7f, 0.2f);
            Gizmos.DrawWireSphere(entrance.position, 1f);
            Gizmos.DrawLine(transform.position, entrance.position);
        }
    }

    /// <summary>
    /// One catalog entry. Scale defaults to one so a new entry does not come out at zero size.
    /// </summary>
    [Serializable]
    public sealed class NpcModelEntry
    {
        public string id;
        public GameObject prefab;
        public float yaw;
        public Vector3 scale = Vector3.one;
        public AudioClip[] greetings = Array.Empty<AudioClip>();
    }

    /// <summary>Список моделей-прототипов с углом и настройкой размера.</summary>
    public sealed class NpcModelCatalog : ScriptableObject
    {
        public NpcModelEntry[] models = Array.Empty<NpcModelEntry>();
    }

    [AddComponentMenu("Obvera/NPC (маркер редактора)")]
    public sealed class NpcPlacement : MonoBehaviour
    {
        [InspectorName("ID NPC")] public string npcId = "new_citizen";
        [InspectorName("Имя")] public string displayName = "Горожанин";
        [InspectorName("Модель / prefab")] public GameObject model;
        [InspectorName("Масштаб модели")] public Vector3 modelScale = Vector3.one;
        [InspectorName("Поворот модели по Y")] public float modelYaw = 90f;
        [InspectorName("Скорость бега"), Range(0.5f, 15f)] public float speed = 4.2f;
        [InspectorName("Фразы при разговоре")] public AudioClip[] greetings = Array.Empty<AudioClip>();
        [InspectorName("ID дома (пусто — не уходит)")] public string homeId;

        /// <summary>
        /// Switches the marker off as soon as play starts, so it is never active in the running
        /// game and serves only as editor gizmos.
        /// </summary>
        void Awake() { if (Application.isPlaying) gameObject.SetActive(false); }

        void OnDrawGizmos()
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireSphere(transform.position + Vector3.up, 1f);
            // The line runs two units along transform.forward to show which way the marker faces.
            Gizmos.DrawLine(transform.position, transform.position + transform.forward * 2f);
        }
    }

    [Serializable]
    public sealed class ChatMemberView
    {
        public string id;
        public string name;
    }

    /// <summary>
    /// Arrives in ServerMessage.chat. One flat shape carries every field, so fields a given event
    /// does not use keep their defaults: null strings and arrays, and zero for expiresIn.
    /// </summary>
    [Serializable]
    public sealed class ChatEventView
    {
        public string kind;
        public string channel;
        public string text;
        public string id;
        public string senderId;
        public string senderName;
        public string targetId;
        public string targetName;
        public string sentAt;
        public string requestId;
        public string partyId;
        public string leaderId;
        public string invitationId;
        public int expiresIn;
        public ChatMemberView[] members;
    }

    [Serializable]
    internal sealed class ChatIntent
    {
        public string type;
        public string channel;
        public string text;
        public string target;
        public string invitationId;
        /// <summary>
        /// A new 32-digit hex id without hyphens is made each time an intent is created.
        /// </summary>
        public string requestId = Guid.NewGuid().ToString("N");
    }
}
