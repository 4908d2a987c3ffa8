/*
 * Draws a soft ground shadow under a character as a 5×5 vertex grid that follows the terrain.
 * Configure must run first. It takes the world used for height sampling and copies radius and
 * opacity from the skin. On its first call it also builds the mesh, the renderer and a private
 * material. LateUpdate then samples the terrain height under each grid point, at most every
 * quarter second unless the transform or radius changes. HeroSkillPose and CharacterSkin are
 * serialized data, and the skin supplies the shadow settings along with other presentation assets.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Obvera;

// This cheap quad projection is deliberately client-side and covers every simple character type.
[DefaultExecutionOrder(1200)]
public sealed class CharacterContactShadow : MonoBehaviour
{
    public Vector2 radius = new(0.9f, 0.75f);
    [Range(0, 1)] public float opacity = .6f;
    private OnlineWorld world;
    private Mesh mesh;
    private Material material;
    private MeshRenderer shadowRenderer;
    /// <summary>
    /// Shared with the mesh: grid point (x, y) is stored at index y*5+x, 25 points in all.
    /// </summary>
    private readonly Vector3[] vertices = new Vector3[25];
    private Matrix4x4 sampledTransform;
    private Vector2 sampledRadius;
    /// <summary>
    /// appliedOpacity caches the value last sent to the material, so SetFloat runs only when
    /// opacity changes; a nextGroundSample of 0 forces an immediate resample.
    /// </summary>
    private float nextGroundSample, appliedOpacity = -1;

    public void Configure(OnlineWorld owner, CharacterSkin skin)
    {
        world = owner;
        if (skin) { radius = skin.contactShadowRadius; opacity = skin.contactShadowOpacity; }
        // The mesh, renderer and material are built once; later calls only rebind the world and
        // the settings.
        if (!mesh)
        {
            mesh = new Mesh { name = "Character contact shadow" };
            mesh.MarkDynamic();
            var uv = new Vector2[25]; var indices = new int[96]; var index = 0;
            // UVs span 0..1 in quarter steps; for example, x=2, y=4 gives (0.5, 1).
            for (var y = 0; y < 5; y++) for (var x = 0; x < 5; x++) uv[y * 5 + x] = new Vector2(x / 4f, y / 4f);
            // 4×4 cells with two triangles each give 16×6 = 96 indices; the cell rooted at (1,1)
            // is vertex 6, joined with 11, 7 and 12.
            for (var y = 0; y < 4; y++) for (var x = 0; x < 4; x++) { var root = y * 5 + x; indices[index++] = root; indices[index++] = root + 5; indices[index++] = root + 1; indices[index++] = root + 1; indices[index++] = root + 5; indices[index++] = root + 6; }
            // The vertices are still all zero here; the first LateUpdate after Configure fills
            // them, because nextGroundSample is 0.
            mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = indices; gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            shadowRenderer = gameObject.AddComponent<MeshRenderer>();
            shadowRenderer.shadowCastingMode = ShadowCastingMode.Off; shadowRenderer.receiveShadows = false;
            // The loaded material is copied, so each character's opacity changes only its own
            // instance.
            material = new Material(Resources.Load<Material>("CharacterContactShadow"));
            shadowRenderer.sharedMaterial = material;
        }
        material.SetFloat("_Opacity", opacity); appliedOpacity = opacity; nextGroundSample = 0;
    }
    public void SetHidden(bool hidden) { if (shadowRenderer) shadowRenderer.enabled = !hidden; }

    private void LateUpdate()
    {
        // Does nothing before Configure has run, or while SetHidden has hidden the shadow.
        if (!world || !mesh || !shadowRenderer.enabled) return;
        if (appliedOpacity != opacity) { material.SetFloat("_Opacity", opacity); appliedOpacity = opacity; }
        var localToWorld = this.transform.localToWorldMatrix;
        // Skips the frame while the timer runs and neither the transform nor the radius has
        // changed; any movement resamples at once.
        if (Time.unscaledTime < nextGroundSample && sampledTransform == localToWorld && sampledRadius == radius) return;
        sampledTransform = localToWorld; sampledRadius = radius;
        nextGroundSample = Time.unscaledTime + .25f;
        for (var y = 0; y < 5; y++) for (var x = 0; x < 5; x++)
            {
                // The grid spans -1..1 of the radius in half steps (x=0 gives -radius.x, x=2 gives
                // 0, x=4 gives +radius.x), in local space so rotation and scale apply.
                var point = this.transform.TransformPoint(new Vector3((x / 2f - 1) * radius.x, 0, (y / 2f - 1) * radius.y));
                // The point is lifted 2.5 cm above the sampled ground height, so the quad sits
                // just over the terrain.
                point.y = world.Height(point.x, point.z) + .025f;
                // Converted back to local space, because the mesh is drawn under this transform.
                vertices[y * 5 + x] = this.transform.InverseTransformPoint(point);
            }
        // Recalculating the bounds keeps culling in line with the moved vertices.
        mesh.vertices = vertices; mesh.RecalculateBounds();
    }
    private void OnDrawGizmosSelected() { Gizmos.color = new Color(0, 0, 0, .5f); Gizmos.matrix = transform.localToWorldMatrix; Gizmos.DrawWireCube(Vector3.zero, new Vector3(radius.x * 2, .05f, radius.y * 2)); }
    /// <summary>
    /// This component created the mesh and the material, so it destroys them.
    /// </summary>
    private void OnDestroy() { if (mesh) Destroy(mesh); if (material) Destroy(material); }
}

[System.Serializable]
public sealed class HeroSkillPose
{
    public string kind, clip;
    /// <summary>
    /// At least 0.1.
    /// </summary>
    [Min(.1f)] public float speed = 1;
}

[CreateAssetMenu(menuName = "Obvera/Скин персонажа")]
public sealed class CharacterSkin : ScriptableObject
{
    public string id = "citizen";
    public string displayName = "Житель";
    public string portraitResource = "VillagerPortrait";
    public GameObject model;
    public AudioClip[] acknowledgements;
    public AudioClip[] attackAcknowledgements;
    public AudioClip[] selectionAcknowledgements;
    public AudioClip attackSound;
    public WeaponAudioProfile weaponAudio;
    public AudioClip[] workAcknowledgements;
    public AudioClip deathSound;
    public Vector3 scale = Vector3.one;
    public float yaw = 90;
    [Tooltip("Спокойная анимация карточки; пусто — основной Stand.")]
    public string previewAnimation = "";
    [Tooltip("Мягкая контактная тень на земле: радиусы по ширине и глубине в метрах.")]
    public Vector2 contactShadowRadius = new(0.9f, 0.75f);
    [Range(0, 1)] public float contactShadowOpacity = .6f;
    [Range(.1f, 2f)] public float previewAnimationSpeed = 1;
    public HeroSkillPose[] skillPoses = System.Array.Empty<HeroSkillPose>();
    [Tooltip("Оригинальные анимации переноски полной связки (только представление серверного ресурса)")] public string carryIdle = "";
    [Tooltip("Оригинальные анимации переноски полной связки (только представление серверного ресурса)")] public string carryWalk = "";
    /// <summary>
    /// At least 1.
    /// </summary>
    [Min(1)] public int carryThreshold = 10;
    public GameObject carryModel;
    public Vector3 portraitCamera = new Vector3(-1.165025f, 2.2938876f, 4.2341f);
    public Vector3 portraitTarget = new Vector3(-0.106064f, 2.049125f, 3.9148f);
}
