/*
 * Shows the farm's trade wagon moving along the road, using the activity state and clock offset
 * supplied by SetState. Initialize must run first: it samples the stop position, spawns the wagon
 * model hidden under this object and finds its horse Animation. Update turns host-adjusted time
 * into a route phase, where 0 is the spawn, stop is the waiting point and 1 is out of range. Pick
 * hit-tests the wagon only while it waits.
 */
using System;
using Obvera.Dedicated;
using UnityEngine;

namespace Obvera
{
    // Local-only visual approximation: authoritative arrival and order state lives on the host.
    public sealed class FarmWagonView : MonoBehaviour
    {
        FarmRoadPoint[] route; FarmActivityState activity; double clockOffset;
        float stop, groundY; Transform cart; Renderer[] renderers; Animation horse;
        public Vector3 StopPosition { get; private set; }
        public float Range { get; private set; }
        public Vector3 LabelAnchor { get { return cart.position + Vector3.up * 2.7f; } }

        public void Initialize(PersonalFarmLayout layout)
        {
            route = layout.GetRoad(); stop = layout.wagonStop;
            groundY = layout.ground.bounds.center.y;
            FarmRoadPoint p = FarmWagonRoute.Sample(route, stop);
            StopPosition = new Vector3(p.x, groundY, p.z); Range = layout.wagonRange;
            cart = UnityEngine.Object.Instantiate(layout.shop.wagonModel, transform, false).transform;
            renderers = cart.GetComponentsInChildren<Renderer>();
            horse = cart.GetComponentInChildren<Animation>();
            if (horse) horse.wrapMode = WrapMode.Loop;
            cart.gameObject.SetActive(false);
        }

        /// <summary>
        /// Update runs at once so the cart is placed without waiting for the next frame.
        /// </summary>
        public void SetState(FarmActivityState state, double offset)
        { activity = state; clockOffset = offset; Update(); }

        public bool Pick(Ray ray)
        {
            if (activity == null || activity.wagonLeftAt > 0 || Time.realtimeSinceStartupAsDouble + clockOffset < activity.wagonArrivesAt || !cart || !cart.gameObject.activeSelf)
                return false;
            // The test uses renderer bounding boxes, so clicks close to the model can also count.
            foreach (Renderer r in renderers) if (r.bounds.IntersectRay(ray)) return true;
            return false;
        }

        void Update()
        {
            if (activity == null || !cart) return;
            double t = Time.realtimeSinceStartupAsDouble + clockOffset;
            // Route runs from the outside spawn to the road stop (travel), then out of range (flee).
            float phase = stop;
            // Each leg lasts 12 seconds, and Lerp clamps the result. With stop at 0.6, six seconds
            // before arrival gives 0.3, any earlier time holds at 0, and six seconds after leaving
            // gives 0.8.
            if (activity.wagonLeftAt > 0) phase = Mathf.Lerp(stop, 1f, (float)(t - activity.wagonLeftAt) / 12f);
            else if (t < activity.wagonArrivesAt) phase = Mathf.Lerp(0f, stop, 1f - (float)(activity.wagonArrivesAt - t) / 12f);
            // The cart is hidden only once the wagon has left and reached phase 1.
            bool visible = activity.wagonLeftAt == 0 || phase < 1f;
            if (cart.gameObject.activeSelf != visible) cart.gameObject.SetActive(visible);
            if (!visible) return;
            if (horse)
            {
                string clip = activity.wagonLeftAt > 0 || t < activity.wagonArrivesAt ? "Walk" : "Stand";
                if (!horse.IsPlaying(clip)) horse.CrossFade(clip, 0.15f);
            }
            FarmRoadPoint point = FarmWagonRoute.Sample(route, phase);
            // The heading comes from samples just behind and just ahead. The rotation is left
            // unchanged when the two samples nearly coincide.
            FarmRoadPoint back = FarmWagonRoute.Sample(route, phase - 0.005f), ahead = FarmWagonRoute.Sample(route, phase + 0.005f);
            cart.position = new Vector3(point.x, groundY + 0.04f, point.z);
            Vector3 forward = new Vector3(ahead.x - back.x, 0f, ahead.z - back.z);
            if (forward.sqrMagnitude > 0.0001f) cart.rotation = Quaternion.LookRotation(forward);
        }
    }
}
