// Stand-in for the Unity engine: 2D physics (queries against the active colliders, body motion, solid colliders pushing bodies out, contact messages).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Queries are computed against the enabled colliders of active live objects, by layer mask. Each fixed step
    /// moves the Rigidbody2Ds by their velocity and pushes the dynamic ones out of the solid colliders they overlap, then
    /// sends OnTriggerEnter2D/Stay2D/Exit2D and OnCollisionEnter2D/Stay2D/Exit2D for the pairs with a body in them that
    /// overlapped after the move. No friction, restitution or rotation.
    /// </summary>
    public static class Physics2D
    {
        const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>Gravity applied to dynamic bodies times their gravityScale.</summary>
        internal static Vector2 gravity = new Vector2(0f, -9.81f);

        static readonly HashSet<(Collider2D, Collider2D)> ignored = new HashSet<(Collider2D, Collider2D)>();
        static Dictionary<(Collider2D, Collider2D), bool> contacts = new Dictionary<(Collider2D, Collider2D), bool>();
        static readonly List<Collider2D> colliders = new List<Collider2D>();

        /// <summary>Called for every collider made (AddComponent, Instantiate).</summary>
        internal static void Track(Collider2D collider) { colliders.Add(collider); }

        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            var key = Key(collider1, collider2);
            if (ignore) ignored.Add(key);
            else ignored.Remove(key);
        }

        static (Collider2D, Collider2D) Key(Collider2D a, Collider2D b)
        {
            return a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);
        }

        /// <summary>The active colliders on the layers of the mask (queries hit triggers too, as by default).</summary>
        static List<Collider2D> Colliders(int layerMask)
        {
            colliders.RemoveAll(c => c.destroyed);
            return colliders.Where(c => (layerMask & (1 << c.owner.layer)) != 0 && c.Active).ToList();
        }

        // ---- queries ----

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            return RaycastAll(origin, direction, distance, layerMask).FirstOrDefault();
        }

        /// <summary>Every collider the ray meets, nearest first, each with its first hit.</summary>
        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            Vector2 dir = direction.normalized;
            if (float.IsInfinity(distance)) distance = 100000f;
            return Cast(origin, origin + dir * distance, layerMask);
        }

        public static RaycastHit2D[] LinecastAll(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers)
        {
            return Cast(start, end, layerMask);
        }

        static RaycastHit2D[] Cast(Vector2 start, Vector2 end, int layerMask)
        {
            var hits = new List<RaycastHit2D>();
            float length = (end - start).magnitude;
            Vector2 dir = length > 0f ? (end - start) / length : Vector2.zero;
            foreach (Collider2D c in Colliders(layerMask))
            {
                Shape s = c.WorldShape();
                float best = float.PositiveInfinity;
                if (s.Contains(start)) best = 0f;
                else if (s.points == null) best = RayCircle(start, dir, s.centre, s.radius);
                else
                    foreach (var (a, b) in s.Segments()) best = Math.Min(best, RaySegment(start, dir, a, b));
                if (best > length) continue;
                hits.Add(new RaycastHit2D(c, start + dir * best, best));
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        /// <summary>Distance along the ray to the segment, or +infinity.</summary>
        static float RaySegment(Vector2 o, Vector2 d, Vector2 a, Vector2 b)
        {
            Vector2 e = b - a;
            float denom = d.x * e.y - d.y * e.x;
            if (Math.Abs(denom) < 1e-9f) return float.PositiveInfinity;
            Vector2 w = a - o;
            float t = (w.x * e.y - w.y * e.x) / denom;
            float u = (w.x * d.y - w.y * d.x) / denom;
            return t >= 0f && u >= 0f && u <= 1f ? t : float.PositiveInfinity;
        }

        static float RayCircle(Vector2 o, Vector2 d, Vector2 c, float r)
        {
            Vector2 m = o - c;
            float b = Vector2.Dot(m, d), k = m.sqrMagnitude - r * r;
            float disc = b * b - k;
            if (disc < 0f) return float.PositiveInfinity;
            float t = -b - (float)Math.Sqrt(disc);
            return t >= 0f ? t : float.PositiveInfinity;
        }

        // ---- overlaps ----

        static bool Overlap(Shape a, Shape b)
        {
            if (a.points == null && b.points == null) return (a.centre - b.centre).magnitude <= a.radius + b.radius;
            if (a.points == null) return OverlapCircleShape(a, b);
            if (b.points == null) return OverlapCircleShape(b, a);
            foreach (var (p, q) in a.Segments())
                foreach (var (r, s) in b.Segments())
                    if (SegmentsCross(p, q, r, s)) return true;
            return b.Contains(a.points[0]) || a.Contains(b.points[0]);
        }

        static bool OverlapCircleShape(Shape circle, Shape poly)
        {
            if (poly.Contains(circle.centre)) return true;
            foreach (var (a, b) in poly.Segments())
                if ((ClosestOnSegment(circle.centre, a, b) - circle.centre).sqrMagnitude <= circle.radius * circle.radius) return true;
            return poly.points.Length == 1 && (poly.points[0] - circle.centre).sqrMagnitude <= circle.radius * circle.radius;
        }

        static bool SegmentsCross(Vector2 p, Vector2 q, Vector2 r, Vector2 s)
        {
            float d1 = Cross(r, s, p), d2 = Cross(r, s, q), d3 = Cross(p, q, r), d4 = Cross(p, q, s);
            if (((d1 > 0f && d2 < 0f) || (d1 < 0f && d2 > 0f)) && ((d3 > 0f && d4 < 0f) || (d3 < 0f && d4 > 0f))) return true;
            return (d1 == 0f && OnSegment(r, s, p)) || (d2 == 0f && OnSegment(r, s, q))
                || (d3 == 0f && OnSegment(p, q, r)) || (d4 == 0f && OnSegment(p, q, s));
        }

        static float Cross(Vector2 a, Vector2 b, Vector2 c) { return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x); }

        static bool OnSegment(Vector2 a, Vector2 b, Vector2 p)
        {
            return Math.Min(a.x, b.x) <= p.x && p.x <= Math.Max(a.x, b.x) && Math.Min(a.y, b.y) <= p.y && p.y <= Math.Max(a.y, b.y);
        }

        static Vector2 ClosestOnSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 e = b - a;
            float len = e.sqrMagnitude;
            float t = len > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, e) / len) : 0f;
            return a + e * t;
        }

        /// <summary>The shape's axis-aligned box.</summary>
        static Rect Box(Shape s)
        {
            if (s.points == null) return new Rect(s.centre.x - s.radius, s.centre.y - s.radius, s.radius * 2f, s.radius * 2f);
            float x0 = s.points.Min(p => p.x), y0 = s.points.Min(p => p.y);
            return new Rect(x0, y0, s.points.Max(p => p.x) - x0, s.points.Max(p => p.y) - y0);
        }

        /// <summary>The point of the shape's outline nearest to p (where a contact is reported).</summary>
        static Vector2 ClosestPoint(Shape s, Vector2 p)
        {
            if (s.points == null) return s.centre + (p - s.centre).normalized * s.radius;
            Vector2 best = s.points[0];
            foreach (var (a, b) in s.Segments())
            {
                Vector2 c = ClosestOnSegment(p, a, b);
                if ((c - p).sqrMagnitude < (best - p).sqrMagnitude) best = c;
            }
            return best;
        }

        /// <summary>
        /// The shortest move taking shape a out of shape b (zero when they do not overlap): the least overlap along the
        /// edge normals of both and, for a circle, the line to the other's centre or nearest point. Exact for boxes,
        /// circles, convex polygons and single edges.
        /// </summary>
        static Vector2 Separation(Shape a, Shape b)
        {
            var axes = new List<Vector2>();
            foreach (Shape s in new[] { a, b })
                if (s.points != null)
                    foreach (var (p, q) in s.Segments()) axes.Add(new Vector2(q.y - p.y, p.x - q.x));
            if (a.points == null) axes.Add(a.centre - (b.points == null ? b.centre : ClosestPoint(b, a.centre)));
            else if (b.points == null) axes.Add(ClosestPoint(a, b.centre) - b.centre);
            Vector2 best = Vector2.zero;
            float least = float.PositiveInfinity;
            foreach (Vector2 axis in axes)
            {
                Vector2 n = axis.normalized;
                if (n == Vector2.zero) continue;
                var (a0, a1) = Project(a, n);
                var (b0, b1) = Project(b, n);
                float forward = b1 - a0, back = a1 - b0;
                if (forward <= 0f || back <= 0f) return Vector2.zero;
                if (Math.Min(forward, back) < least)
                {
                    least = Math.Min(forward, back);
                    best = forward < back ? n * forward : n * -back;
                }
            }
            return best;
        }

        /// <summary>The shape's extent along the unit axis n.</summary>
        static (float, float) Project(Shape s, Vector2 n)
        {
            if (s.points == null) return (Vector2.Dot(s.centre, n) - s.radius, Vector2.Dot(s.centre, n) + s.radius);
            return (s.points.Min(p => Vector2.Dot(p, n)), s.points.Max(p => Vector2.Dot(p, n)));
        }

        // ---- the fixed step ----

        /// <summary>Moves the bodies, pushes the solid pairs that overlap apart, then sends the enter/stay/exit messages of the
        /// pairs that overlapped.</summary>
        internal static void FixedStep(float dt)
        {
            var body = Colliders(-1).ToDictionary(c => c, c => c.attachedRigidbody);
            // A body left out of the simulation takes part in no contact.
            var all = body.Keys.Where(c => body[c] == null || body[c].simulated).ToList();
            // Every body of an active live object moves, also one whose colliders are all off.
            foreach (Rigidbody2D moving in Object.FindObjectsOfType<Rigidbody2D>())
                moving.Simulate(dt);

            var shape = all.ToDictionary(c => c, c => c.WorldShape());
            var box = shape.ToDictionary(p => p.Key, p => Box(p.Value));
            var now = new Dictionary<(Collider2D, Collider2D), bool>();
            foreach (Collider2D a in all.Where(c => body[c] != null))
                foreach (Collider2D b in all)
                {
                    if (a == b || body[a] == body[b]) continue;
                    var key = Key(a, b);
                    if (now.ContainsKey(key) || ignored.Contains(key)) continue;
                    bool trigger = a.isTrigger || b.isTrigger;
                    if (!trigger && !Dynamic(body[a]) && !Dynamic(body[b])) continue;
                    Rect ra = box[a], rb = box[b];
                    if (ra.xMax < rb.xMin || rb.xMax < ra.xMin || ra.yMax < rb.yMin || rb.yMax < ra.yMin) continue;
                    if (Overlap(shape[a], shape[b])) now[key] = trigger;
                }
            foreach (var pair in now)
                if (!pair.Value) Push(pair.Key.Item1, pair.Key.Item2, body, shape);
            foreach (Rigidbody2D moved in Object.FindObjectsOfType<Rigidbody2D>())
                moved.Stepped();

            var before = contacts;
            contacts = now;
            foreach (var pair in now)
                Send(pair.Key, pair.Value, before.ContainsKey(pair.Key) ? "Stay2D" : "Enter2D");
            foreach (var pair in before)
                if (!now.ContainsKey(pair.Key)) Send(pair.Key, pair.Value, "Exit2D");
        }

        static bool Dynamic(Rigidbody2D body) { return body != null && !body.isKinematic; }

        /// <summary>Pushes a solid pair apart: a dynamic body out of a static or kinematic collider wholly, two dynamic
        /// bodies each by its share (the other's part of their mass).</summary>
        static void Push(Collider2D a, Collider2D b, Dictionary<Collider2D, Rigidbody2D> body, Dictionary<Collider2D, Shape> shape)
        {
            Vector2 apart = Separation(shape[a], shape[b]);
            if (apart == Vector2.zero) return;
            float share = !Dynamic(body[b]) ? 1f : !Dynamic(body[a]) ? 0f : body[b].mass / (body[a].mass + body[b].mass);
            Move(body[a], apart * share, body, shape);
            Move(body[b], apart * (share - 1f), body, shape);
        }

        /// <summary>Moves the body along the axes its constraints leave free; its colliders' shapes follow.</summary>
        static void Move(Rigidbody2D moved, Vector2 by, Dictionary<Collider2D, Rigidbody2D> body, Dictionary<Collider2D, Shape> shape)
        {
            if (by == Vector2.zero) return;
            if ((moved.constraints & RigidbodyConstraints2D.FreezePositionX) != 0) by.x = 0f;
            if ((moved.constraints & RigidbodyConstraints2D.FreezePositionY) != 0) by.y = 0f;
            moved.transform.position += (Vector3)by;
            foreach (Collider2D c in shape.Keys.ToList())
                if (body[c] == moved) shape[c] = c.WorldShape();
        }

        static void Send((Collider2D a, Collider2D b) pair, bool trigger, string phase)
        {
            Notify(pair.a, pair.b, trigger, phase);
            Notify(pair.b, pair.a, trigger, phase);
        }

        /// <summary>Sends the message to the scripts of the collider's object and of its body's object.</summary>
        static void Notify(Collider2D self, Collider2D other, bool trigger, string phase)
        {
            if (self.destroyed || other.destroyed) return;
            object argument = other;
            if (!trigger)
            {
                argument = new Collision2D(self, other, ClosestPoint(other.WorldShape(), self.bounds.center));
            }
            string message = (trigger ? "OnTrigger" : "OnCollision") + phase;
            var receivers = new List<GameObject> { self.gameObject };
            Rigidbody2D body = self.attachedRigidbody;
            if (body != null && body.gameObject != self.gameObject) receivers.Add(body.gameObject);
            foreach (GameObject go in receivers)
                foreach (Component c in go.components.ToList())
                    if (c is MonoBehaviour && !c.destroyed) Engine.Call(c, message, argument);
        }

        internal static void Reset()
        {
            ignored.Clear();
            contacts.Clear();
        }
    }

    /// <summary>Result of a ray or line cast; true when something was hit.</summary>
    public struct RaycastHit2D
    {
        internal RaycastHit2D(Collider2D collider, Vector2 point, float distance)
        {
            this.collider = collider;
            this.point = point;
            this.distance = distance;
        }

        public Collider2D collider { get; }

        public Vector2 point { get; }

        public float distance { get; }

        public Transform transform { get { return collider != null ? collider.transform : null; } }

        public static implicit operator bool(RaycastHit2D hit) { return hit.collider != null; }
    }

    /// <summary>A collision reported to OnCollision*2D: the other collider and where they touch.</summary>
    public class Collision2D
    {
        internal Collision2D(Collider2D self, Collider2D other, Vector2 point)
        {
            collider = other;
            contacts = new[] { new ContactPoint2D(point) };
        }

        /// <summary>The other collider.</summary>
        public Collider2D collider { get; }

        public GameObject gameObject { get { return collider.gameObject; } }

        public Transform transform { get { return collider.transform; } }

        public Rigidbody2D rigidbody { get { return collider.attachedRigidbody; } }

        public ContactPoint2D[] contacts { get; }
    }

    public struct ContactPoint2D
    {
        internal ContactPoint2D(Vector2 point) { this.point = point; }

        public Vector2 point { get; }
    }

    public struct Ray2D
    {
        public Ray2D(Vector2 origin, Vector2 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector2 origin { get; }

        public Vector2 direction { get; }
    }
}
