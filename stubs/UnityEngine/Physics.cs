// Stands in for the Unity engine's physics: axis-aligned collider shapes offset from their
// transform, and the two queries the plug-in makes. It is not the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider;
    }

    public class Rigidbody : Component
    {
    }

    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Vector3 center;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The point of the shape nearest to position; position itself when inside.</summary>
        public abstract Vector3 ClosestPoint(Vector3 position);

        protected Vector3 Center => transform.position + center;

        protected static Vector3 Box(Vector3 point, Vector3 center, Vector3 size) => new Vector3(
            Math.Clamp(point.x, center.x - size.x / 2, center.x + size.x / 2),
            Math.Clamp(point.y, center.y - size.y / 2, center.y + size.y / 2),
            Math.Clamp(point.z, center.z - size.z / 2, center.z + size.z / 2));
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        public override Vector3 ClosestPoint(Vector3 position) => Box(position, Center, size);
    }

    public class SphereCollider : Collider
    {
        public float radius = .5f;

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var offset = position - Center;
            float distance = offset.magnitude;
            return distance <= radius ? position : Center + offset * (radius / distance);
        }
    }

    /// <summary>Shaped as a sphere.</summary>
    public class CapsuleCollider : SphereCollider
    {
    }

    /// <summary>Shaped as a unit box.</summary>
    public class MeshCollider : Collider
    {
        public bool convex;
        public override Vector3 ClosestPoint(Vector3 position) => Box(position, Center, Vector3.one);
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers) =>
            Object.live.OfType<Collider>().Where(collider => collider.enabled && collider.gameObject.activeInHierarchy
                && collider.gameObject.scene.IsValid() && (layerMask & (1 << collider.gameObject.layer)) != 0
                && !(collider.isTrigger && triggers == QueryTriggerInteraction.Ignore)).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction triggers)
        {
            int count = 0;
            foreach (var collider in Colliders(layerMask, triggers))
                if (count < results.Length && (collider.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                    results[count++] = collider;
            return count;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            int count = 0;
            foreach (var collider in Colliders(layerMask, triggers))
            {
                // The distance from a point on the ray to a convex shape is convex along the ray,
                // so a ternary search finds its smallest value; zero means the ray meets the shape.
                float Gap(float along) { var point = origin + direction * along; return (collider.ClosestPoint(point) - point).magnitude; }
                float low = 0f, high = maxDistance;
                for (int i = 0; i < 60; i++)
                {
                    float a = low + (high - low) / 3, b = high - (high - low) / 3;
                    if (Gap(a) <= Gap(b)) high = b;
                    else low = a;
                }
                if (count < results.Length && Gap(low) < 1e-3f)
                    results[count++] = new RaycastHit { collider = collider };
            }
            return count;
        }
    }
}
