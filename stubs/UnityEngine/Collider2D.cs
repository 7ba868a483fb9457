// Stand-in for the Unity engine: 2D colliders (box, circle, polygon, edge) and their world shapes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>A 2D collider; its world shape is a circle or a polyline (closed for areas).</summary>
    public class Collider2D : Behaviour
    {
        public bool isTrigger;
        public Vector2 offset;

        /// <summary>The Rigidbody2D on this object or the nearest parent.</summary>
        internal Rigidbody2D attachedRigidbody { get { return GetComponentInParent<Rigidbody2D>(); } }

        /// <summary>World axis-aligned bounds of the shape.</summary>
        public Bounds bounds
        {
            get
            {
                Shape s = WorldShape();
                if (s.points == null)
                    return new Bounds(s.centre, new Vector3(s.radius * 2f, s.radius * 2f, 0f));
                var b = new Bounds(s.points[0], Vector3.zero);
                foreach (Vector2 p in s.points) b.Encapsulate(p);
                b.center = new Vector3(b.center.x, b.center.y, transform.position.z);
                return b;
            }
        }

        public bool OverlapPoint(Vector2 point) { return WorldShape().Contains(point); }

        /// <summary>Taking part in physics: enabled on an active live object.</summary>
        internal bool Active { get { return enabledFlag && !destroyed && owner.activeInHierarchy; } }

        internal virtual Shape WorldShape() { return new Shape { centre = transform.position, radius = 0f }; }

        /// <summary>Local points to world points through the transform.</summary>
        internal Vector2[] ToWorld(IEnumerable<Vector2> local)
        {
            return local.Select(p => (Vector2)transform.TransformPoint(p + offset)).ToArray();
        }
    }

    /// <summary>World shape of a collider: a circle (points null) or a polyline, closed when it bounds an area.</summary>
    internal struct Shape
    {
        public Vector2 centre;
        public float radius;
        public Vector2[] points;
        public bool closed;

        public IEnumerable<(Vector2 a, Vector2 b)> Segments()
        {
            int n = points.Length;
            for (int i = 0; i + 1 < n; i++) yield return (points[i], points[i + 1]);
            if (closed && n > 2) yield return (points[n - 1], points[0]);
        }

        public bool Contains(Vector2 p)
        {
            if (points == null) return (p - centre).sqrMagnitude <= radius * radius;
            if (!closed) return false;
            bool inside = false;
            for (int i = 0, j = points.Length - 1; i < points.Length; j = i++)
            {
                Vector2 a = points[i], b = points[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;

        internal override Shape WorldShape()
        {
            Vector2 h = size * 0.5f;
            return new Shape
            {
                points = ToWorld(new[] { new Vector2(-h.x, -h.y), new Vector2(h.x, -h.y), new Vector2(h.x, h.y), new Vector2(-h.x, h.y) }),
                closed = true,
            };
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;

        internal override Shape WorldShape()
        {
            Vector3 s = transform.lossyScale;
            return new Shape
            {
                centre = transform.TransformPoint(offset),
                radius = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.y)),
            };
        }
    }

    /// <summary>An area bounded by a closed path (a unit square until set).</summary>
    public class PolygonCollider2D : Collider2D
    {
        Vector2[] path = { new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f) };

        public Vector2[] points
        {
            get { return (Vector2[])path.Clone(); }
            set { path = (Vector2[])value.Clone(); }
        }

        internal override Shape WorldShape() { return new Shape { points = ToWorld(path), closed = true }; }
    }

    /// <summary>An open chain of line segments.</summary>
    public class EdgeCollider2D : Collider2D
    {
        Vector2[] chain = { new Vector2(-0.5f, 0f), new Vector2(0.5f, 0f) };

        public Vector2[] points
        {
            get { return (Vector2[])chain.Clone(); }
            set { chain = (Vector2[])value.Clone(); }
        }

        public int pointCount { get { return chain.Length; } }

        internal override Shape WorldShape() { return new Shape { points = ToWorld(chain), closed = false }; }
    }

    /// <summary>A 3D collider: the 2D game only switches them off.</summary>
    public class Collider : Component
    {
        public bool enabled = true;
    }
}
