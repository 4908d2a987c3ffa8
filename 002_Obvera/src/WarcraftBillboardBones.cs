/*
 * Each LateUpdate, rotates a list of bones so that a chosen local axis faces the camera and a
 * second local axis follows the camera's up; it also runs in edit mode. The first call snapshots
 * the bones' local rotations, and OnDisable writes them back, so disabling the component restores
 * the authored pose. The camera used is targetCamera when set, otherwise Camera.main cached in
 * worldCamera.
 */
using UnityEngine;

namespace Obvera
{
    /// <summary>Keeps authored auxiliary bones parallel to the active camera.</summary>
    [DisallowMultipleComponent, ExecuteAlways, DefaultExecutionOrder(1200)]
    public sealed class WarcraftBillboardBones : MonoBehaviour
    {
        public Transform[] bones = System.Array.Empty<Transform>();
        [Tooltip("MDX +X becomes -X after glTF's handedness conversion.")]
        public Vector3 localNormal = Vector3.left;
        public Vector3 localUp = Vector3.forward;
        [Tooltip("Leave empty for the world camera. Model cards assign their own camera.")]
        public Camera targetCamera;

        Quaternion[] originalRotations;
        /// <summary>
        /// A copy of bones taken together with the snapshot, so restoring targets exactly the bones
        /// whose rotations were recorded, even if bones is reassigned later.
        /// </summary>
        Transform[] trackedBones;
        Camera worldCamera;

        void OnEnable()
        {
            // Clearing the snapshot forces FaceCamera to record fresh rotations after a re-enable.
            originalRotations = null;
            trackedBones = null;
        }

        void OnDisable()
        {
            if (trackedBones == null) return;
            // Restore every runtime-manipulated bone, including editor preview state.
            for (int i = 0; i < trackedBones.Length; i++)
                if (trackedBones[i]) trackedBones[i].localRotation = originalRotations[i];
        }

        void LateUpdate() => FaceCamera();

        public void FaceCamera()
        {
            // Objects outside a valid scene, such as prefab assets, are left untouched.
            if (!gameObject.scene.IsValid() || bones == null || bones.Length == 0) return;
            // Camera.main is looked up only when the cache is empty or its camera has been
            // destroyed.
            if (!worldCamera) worldCamera = Camera.main;
            Camera camera = targetCamera ? targetCamera : worldCamera;
            if (!camera) return;
            // Degenerate axes would leave LookRotation undefined; for example, a localUp parallel
            // to localNormal gives a zero cross product.
            if (localNormal.sqrMagnitude < 0.0001f ||
                Vector3.Cross(localNormal, localUp).sqrMagnitude < 0.0001f) return;

            // The snapshot is retaken only when the array length changes. Swapping a bone for
            // another while keeping the same length keeps the old snapshot.
            if (originalRotations == null || originalRotations.Length != bones.Length)
            {
                // The old snapshot is written back first, so dropped bones regain their pose and
                // kept bones are recorded as authored, not as billboarded.
                OnDisable();
                trackedBones = (Transform[])bones.Clone();
                originalRotations = new Quaternion[bones.Length];
                for (int b = 0; b < bones.Length; b++)
                    if (bones[b]) originalRotations[b] = bones[b].localRotation;
            }

            // Turn each bone so its local normal points back at the camera and its local up
            // follows the camera's up.
            Quaternion rotation = Quaternion.LookRotation(-camera.transform.forward, camera.transform.up) *
                                  Quaternion.Inverse(Quaternion.LookRotation(localNormal, localUp));
            // Sets the world rotation, so parent orientation has no effect and every listed bone
            // ends up with the same world orientation.
            for (int b = 0; b < bones.Length; b++)
                if (bones[b]) bones[b].rotation = rotation;
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1f, .85f, .3f);
            // Draws each bone's local normal as a 0.25-unit world-space ray.
            if (bones == null) return;
            foreach (var bone in bones)
                if (bone) Gizmos.DrawRay(bone.position, bone.TransformDirection(localNormal) * .25f);
        }
    }
}
