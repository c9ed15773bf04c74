/*
 * Finds a resting spot for a pile, 0.035 above the ground hit.
 */
using System;
using UnityEngine;
namespace PelnoZa.World.Resources
{
    public static class ResourceDropPlacement
    {
        public static bool TryFind(Vector3 origin, Vector3 desired, float radius, float height, LayerMask mask, out Vector3 position)
        {
            position = default;
            // The ray starts 1.1 above the desired point and runs 2.4 down, so it finds ground
            // from 1.1 above to 1.3 below. Landing on a resource target is refused.
            if (!Physics.Raycast(desired + Vector3.up * 1.1f, Vector3.down, out var down, 2.4f, mask, QueryTriggerInteraction.Ignore)) return false;
            if (down.collider.GetComponentInParent<ResourceTarget>() != null) return false;
            // The spot is refused for slopes over 45° (normal y below about 0.707) or ground more
            // than 0.45 above or 1.2 below origin. It is also refused when the line from 0.7 above
            // origin is blocked or the radius-by-height box on it overlaps anything.
            if (down.normal.y < MathF.Cos(MathF.PI / 4) || down.point.y > origin.y + .45f || down.point.y < origin.y - 1.2f) return false;
            var centerOnSurface = down.point + Vector3.up * .035f;
            if (Physics.Linecast(origin + Vector3.up * .7f, centerOnSurface + Vector3.up * .2f, mask, QueryTriggerInteraction.Ignore)) return false;
            var halfExtents = new Vector3(radius, height * .5f, radius);
            if (Physics.CheckBox(centerOnSurface + Vector3.up * halfExtents.y, halfExtents, Quaternion.identity, mask, QueryTriggerInteraction.Ignore)) return false;
            position = centerOnSurface;
            return true;
        }
    }
}
