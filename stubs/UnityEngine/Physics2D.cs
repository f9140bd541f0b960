// Stand-in for UnityEngine (2D physics): Rigidbody2D and the colliders as plain data; no simulation,
// Collider2D.OverlapCollider answers from the colliders' bounds.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
    }

    public class Collider2D : Behaviour
    {
        public Vector2 offset { get; set; }

        public Bounds bounds
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                Vector3 center = transform.TransformPoint(offset);
                Vector2 size = LocalSize;
                return new Bounds(center, new Vector3(Mathf.Abs(size.x * scale.x), Mathf.Abs(size.y * scale.y), 0f));
            }
        }

        internal virtual Vector2 LocalSize => Vector2.zero;

        // Every enabled collider in an active object whose bounds touch this one's.
        public int OverlapCollider(ContactFilter2D contactFilter, List<Collider2D> results)
        {
            results.Clear();
            Bounds mine = bounds;
            // Only bounding boxes are compared and the filter is ignored here, unlike Unity, which
            // applies the filter's settings and tests the colliders' actual shapes.
            foreach (Collider2D other in FindObjectsOfType<Collider2D>())
            {
                if (other != this && other.enabled && mine.Intersects(other.bounds))
                {
                    results.Add(other);
                }
            }
            return results.Count;
        }
    }

    public sealed class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        internal override Vector2 LocalSize => new Vector2(radius * 2f, radius * 2f);
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;

        internal override Vector2 LocalSize => size;
    }

    public struct ContactFilter2D
    {
        public ContactFilter2D NoFilter() => this;
    }

    public static class Physics2D
    {
        public static void SyncTransforms()
        {
        }
    }
}
