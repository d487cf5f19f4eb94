// Stand-in for the Unity engine's physics: colliders, rigidbodies, queries (rays, sphere and capsule casts, overlaps) and a small solver that sends collision and trigger messages.
using System;
using System.Collections.Generic;
using System.Linq;
using Q = UnityEngine.QueryTriggerInteraction;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    /// <summary>
    /// Extrapolate, which Unity also offers, is not defined in this stub.
    /// </summary>
    public enum RigidbodyInterpolation { None, Interpolate }
    /// <summary>
    /// Unity also defines Continuous and ContinuousSpeculative; this stub has only these two
    /// values.
    /// </summary>
    public enum CollisionDetectionMode { Discrete, ContinuousDynamic = 2 }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        internal Collider col;
        public Collider collider => col;
    }

    /// <summary>
    /// This stub carries only the point and the normal; Unity's ContactPoint also reports the
    /// separation and both colliders.
    /// </summary>
    public struct ContactPoint
    {
        public Vector3 point, normal;
    }

    /// <summary>
    /// This stub holds only the other collider and up to four contact points. Unity's Collision
    /// also gives gameObject, rigidbody, transform, relativeVelocity and impulse.
    /// </summary>
    public class Collision
    {
        internal Collider other;
        internal ContactPoint[] points = new ContactPoint[0];
        public Collider collider => other;
        public int contactCount => points.Length;
        public ContactPoint GetContact(int index) => points[index];
    }

    // A collider's world shape: an oriented box, or a capsule a-b of radius r (a sphere when a == b).
    internal struct Shape
    {
        internal bool box;
        internal Vector3 c, half, a, b;
        internal Quaternion rot;
        internal float r;
        internal Bounds Bounds
        {
            get
            {
                if (!box) { var bb = new Bounds(a, Vector3.zero); bb.Encapsulate(b); bb.Expand(2f * r); return bb; }
                Vector3 x = rot * Vector3.right, y = rot * Vector3.up, z = rot * Vector3.forward, e = default;
                for (int i = 0; i < 3; i++) e[i] = Math.Abs(x[i]) * half.x + Math.Abs(y[i]) * half.y + Math.Abs(z[i]) * half.z;
                return new Bounds(c, e * 2f);
            }
        }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal override void Attached() => all.Add(this);
        internal override void Removed() => all.Remove(this);
        internal bool Usable => enabled && !destroyed && go.activeInHierarchy;
        internal virtual Shape Shape => new Shape { a = transform.position, b = transform.position };
        public Rigidbody attachedRigidbody
        {
            get { for (var t = transform; t != null; t = t.parentT) { var rb = t.go.GetComponent<Rigidbody>(); if (rb != null) return rb; } return null; }
        }
        public Bounds bounds => Shape.Bounds;
        // A point inside the collider is its own closest point, as in the engine.
        public Vector3 ClosestPoint(Vector3 position) => Geo.Closest(Shape, position);
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Shape Shape => new Shape { box = true, c = transform.TransformPoint(center), rot = transform.rotation, half = Abs(Vector3.Scale(size, transform.lossyScale)) * 0.5f };
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Shape Shape
        {
            get { var s = Abs(transform.lossyScale); var p = transform.TransformPoint(center); return new Shape { a = p, b = p, r = radius * Math.Max(s.x, Math.Max(s.y, s.z)) }; }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Shape Shape
        {
            get
            {
                var s = Abs(transform.lossyScale);
                float r = radius * Math.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
                float hl = Math.Max(0f, height * s[direction] * 0.5f - r);
                var axis = default(Vector3); axis[direction] = 1f;
                axis = transform.rotation * axis;
                var c = transform.TransformPoint(center);
                return new Shape { a = c - axis * hl, b = c + axis * hl, r = r };
            }
        }
    }

    // Treated as convex: the box of its mesh's bounds, turned with its transform.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Shape Shape
        {
            get
            {
                // With no mesh, this stub yields a zero-size box at the transform's origin, which
                // a sphere or capsule enclosing that point still counts as touching. In Unity, a
                // mesh collider without a mesh collides with nothing.
                var b = sharedMesh != null ? sharedMesh.bounds : default;
                return new Shape { box = true, c = transform.TransformPoint(b.center), rot = transform.rotation, half = Abs(Vector3.Scale(b.extents, transform.lossyScale)) };
            }
        }
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> all = new List<Rigidbody>();
        internal override void Attached() => all.Add(this);
        internal override void Removed() => all.Remove(this);
        internal Vector3 accel, deltaV;
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        /// <summary>
        /// This setting is stored only: Step moves the transform directly and never smooths it
        /// between steps. In Unity, Interpolate smooths the rendered pose between physics steps.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        /// <summary>
        /// This setting is stored only: Step always sub-steps by speed and body size, whatever mode
        /// is set. Unity switches between discrete and continuous detection by this value.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        // Bodies never sleep here, so waking one changes nothing.
        public void WakeUp() { }
        // Forces act at the next physics step, as in the engine.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float m = Math.Max(mass, 1e-6f);
            switch (mode)
            {
                case ForceMode.Force: accel += force / m; break;
                case ForceMode.Acceleration: accel += force; break;
                case ForceMode.Impulse: deltaV += force / m; break;
                default: deltaV += force; break;
            }
        }
        internal List<Collider> Colliders() => go.GetComponentsInChildren<Collider>().Where(c => c.Usable && !c.isTrigger && c.attachedRigidbody == this).ToList();

        // Each collider of the body is swept as a capsule (a box as the capsule along its longest axis).
        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance = Mathf.Infinity, Q q = Q.UseGlobal)
        {
            var best = new Dictionary<Collider, RaycastHit>();
            foreach (var c in Colliders())
            {
                Geo.AsCapsule(c.Shape, out var a, out var b, out float r);
                foreach (var h in Physics.Cast(a, b, r, direction, maxDistance, Physics.AllLayers, q, this))
                    if (!best.TryGetValue(h.col, out var old) || h.distance < old.distance) best[h.col] = h;
            }
            return best.Values.OrderBy(h => h.distance).ToArray();
        }
    }

    // Keeps its link only: the stand-in does not simulate joints.
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>(), inside = new HashSet<(Collider, Collider)>();

        static (int, int) Pair(Collider a, Collider b) => a.GetInstanceID() < b.GetInstanceID() ? (a.GetInstanceID(), b.GetInstanceID()) : (b.GetInstanceID(), a.GetInstanceID());
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) ignoredPairs.Add(Pair(collider1, collider2)); else ignoredPairs.Remove(Pair(collider1, collider2));
        }
        // The layer collision matrix is the game's own setting, so a reset of the world keeps it.
        static readonly HashSet<(int, int)> ignoredLayers = new HashSet<(int, int)>();
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            var key = (Math.Min(layer1, layer2), Math.Max(layer1, layer2));
            if (ignore) ignoredLayers.Add(key); else ignoredLayers.Remove(key);
        }
        static bool Collides(Collider a, Collider b) => !ignoredPairs.Contains(Pair(a, b))
            && !ignoredLayers.Contains((Math.Min(a.go.layer, b.go.layer), Math.Max(a.go.layer, b.go.layer)));

        static IEnumerable<Collider> Candidates(int mask, Q q)
        {
            bool triggers = q == Q.Collide || (q == Q.UseGlobal && queriesHitTriggers);
            foreach (var c in Collider.all.ToArray())
                if (c.Usable && ((mask >> c.go.layer) & 1) != 0 && (triggers || !c.isTrigger)) yield return c;
        }

        // Sweeps the capsule a-b of radius r (a ray when r is 0 and a == b) along direction. Colliders it starts
        // inside are skipped, as the engine's casts skip them. The segment is sampled as spheres r/2 apart.
        internal static List<RaycastHit> Cast(Vector3 a, Vector3 b, float r, Vector3 direction, float max, int mask, Q q, Rigidbody exclude = null)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            float len = (b - a).magnitude;
            int n = len < 1e-5f ? 1 : Mathf.Clamp(Mathf.CeilToInt(len / Math.Max(r * 0.5f, 0.01f)) + 1, 2, 17);
            var sweep = new Bounds(a, Vector3.zero); sweep.Encapsulate(b);
            sweep.Encapsulate(sweep.min + dir * Math.Min(max, 1e5f)); sweep.Encapsulate(sweep.max + dir * Math.Min(max, 1e5f));
            sweep.Expand(2f * r + 0.01f);
            foreach (var c in Candidates(mask, q))
            {
                if (exclude != null && c.attachedRigidbody == exclude) continue;
                var s = c.Shape;
                if (!sweep.Intersects(s.Bounds) || (r > 0f && Geo.Gap(s, a, b) < r * 0.999f)) continue;
                float best = float.PositiveInfinity; RaycastHit hit = default;
                for (int k = 0; k < n; k++)
                {
                    var o = n == 1 ? a : Geo.At(a, b, k / (float)(n - 1));
                    if (Geo.Sweep(s, o, dir, r, out float t, out var nn) && t < best)
                    {
                        best = t;
                        hit = new RaycastHit { distance = t, normal = nn, point = o + dir * t - nn * r, col = c };
                    }
                }
                if (best <= max) hits.Add(hit);
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }
        static bool First(List<RaycastHit> hits, out RaycastHit hit) { hit = hits.Count > 0 ? hits[0] : default; return hits.Count > 0; }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, Q q = Q.UseGlobal)
            => First(Cast(origin, origin, 0f, direction, maxDistance, layerMask, q), out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, Q q = Q.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, Q q = Q.UseGlobal)
            => Cast(origin, origin, 0f, direction, maxDistance, layerMask, q).ToArray();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, Q q = Q.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, q);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, Q q = Q.UseGlobal)
            => First(Cast(origin, origin, radius, direction, maxDistance, layerMask, q), out hitInfo);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, Q q = Q.UseGlobal)
            => First(Cast(point1, point2, radius, direction, maxDistance, layerMask, q), out hitInfo);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, Q q = Q.UseGlobal)
            => CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, q);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, Q q = Q.UseGlobal)
        {
            var s = new Shape { a = point0, b = point1, r = radius }; var b = s.Bounds;
            return Candidates(layerMask, q).Where(c => { var cs = c.Shape; return b.Intersects(cs.Bounds) && Geo.Penetrate(s, cs, out _, out _, out _); }).ToArray();
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, Q q = Q.UseGlobal)
            => OverlapCapsule(position, position, radius, layerMask, q);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, Q q = Q.UseGlobal)
            => OverlapCapsule(start, end, radius, layerMask, q).Length > 0;

        // One fixed step: integrate each moving body in sub-steps no longer than 0.4 of its smallest
        // size, push it out of whatever it overlaps and take away the velocity into the surface; then
        // collision and trigger messages.
        internal static void Step(float dt)
        {
            var contacts = new Dictionary<(Collider, Collider), List<ContactPoint>>();
            var bodies = Rigidbody.all.Where(rb => !rb.destroyed && rb.go.activeInHierarchy).OrderBy(rb => Depth(rb.transform)).ToList();
            var start = bodies.ToDictionary(rb => rb, rb => (rb.position, rb.rotation));
            var solid = Collider.all.Where(c => c.Usable && !c.isTrigger).ToList();
            foreach (var rb in bodies)
            {
                if (rb.destroyed) continue;
                if (rb.isKinematic) { rb.accel = rb.deltaV = Vector3.zero; continue; }
                // A body carried by a moving parent body keeps its own world pose, as each body is simulated alone.
                if (rb.transform.parentT != null) (rb.position, rb.rotation) = start[rb];
                var v = rb.velocity + rb.accel * dt + rb.deltaV;
                rb.accel = rb.deltaV = Vector3.zero;
                if (rb.useGravity) v += gravity * dt;
                v *= Math.Max(0f, 1f - rb.drag * dt);
                rb.velocity = v;
                var cols = rb.Colliders();
                float size = 0.5f;
                foreach (var c in cols) { var s = c.Shape; size = Math.Min(size, s.box ? Math.Min(s.half.x, Math.Min(s.half.y, s.half.z)) : s.r); }
                int n = Mathf.Clamp(Mathf.CeilToInt(v.magnitude * dt / Math.Max(0.4f * size, 0.01f)), 1, 32);
                // Only the position is integrated, so a body here never turns from a contact or
                // from an off-centre push. In Unity, collisions also give a body angular velocity.
                for (int i = 0; i < n; i++)
                {
                    rb.transform.position += rb.velocity * (dt / n);
                    Resolve(rb, cols, solid, contacts);
                }
            }
            foreach (var kv in contacts)
                SendPair(kv.Key, touching.Contains(kv.Key) ? "OnCollisionStay" : "OnCollisionEnter",
                    new Collision { other = kv.Key.Item2, points = kv.Value.ToArray() });
            foreach (var key in touching)
                if (!contacts.ContainsKey(key) && !key.Item1.destroyed && !key.Item2.destroyed) SendPair(key, "OnCollisionExit", new Collision { other = key.Item2 });
            touching = new HashSet<(Collider, Collider)>(contacts.Keys);
            Triggers();
        }

        static int Depth(Transform t) { int d = 0; for (; t.parentT != null; t = t.parentT) d++; return d; }

        static void Resolve(Rigidbody rb, List<Collider> cols, List<Collider> solid, Dictionary<(Collider, Collider), List<ContactPoint>> contacts)
        {
            float ia = 1f / Math.Max(rb.mass, 1e-6f);
            foreach (var ca in cols)
            {
                if (ca.destroyed) continue;
                foreach (var cb in solid)
                {
                    var other = cb.attachedRigidbody;
                    if (other == rb || !Collides(ca, cb)) continue;
                    var sa = ca.Shape; var sb = cb.Shape;
                    if (!sa.Bounds.Intersects(sb.Bounds) || !Geo.Penetrate(sa, sb, out var n, out float depth, out var point)) continue;
                    bool dyn = other != null && !other.isKinematic;
                    float ib = dyn ? 1f / Math.Max(other.mass, 1e-6f) : 0f;
                    rb.transform.position += n * (depth * ia / (ia + ib));
                    if (dyn) other.transform.position -= n * (depth * ib / (ia + ib));
                    float vn = Vector3.Dot(rb.velocity - (dyn ? other.velocity : Vector3.zero), n);
                    if (vn < 0f)
                    {
                        // Perfectly inelastic along the normal: the approach speed is removed.
                        float j = -vn / (ia + ib);
                        // No tangential friction is applied, so a body keeps sliding along a
                        // surface at full speed. Unity's default physic material, with a dynamic
                        // friction of 0.6, slows sliding contacts.
                        rb.velocity += n * (j * ia);
                        if (dyn) other.velocity -= n * (j * ib);
                    }
                    Add(contacts, (ca, cb), new ContactPoint { point = point, normal = n });
                    Add(contacts, (cb, ca), new ContactPoint { point = point, normal = -n });
                }
            }
        }
        static void Add(Dictionary<(Collider, Collider), List<ContactPoint>> contacts, (Collider, Collider) key, ContactPoint p)
        {
            if (!contacts.TryGetValue(key, out var list)) contacts[key] = list = new List<ContactPoint>();
            if (list.Count < 4) list.Add(p); else list[3] = p;
        }
        // The engine tells both the collider's object and, when it is elsewhere, its body's object.
        static void SendPair((Collider self, Collider other) key, string message, object arg)
        {
            if (key.self.destroyed) return;
            Messages.SendToObject(key.self.go, message, arg);
            var rb = key.self.attachedRigidbody;
            if (rb != null && rb.go != key.self.go) Messages.SendToObject(rb.go, message, arg);
        }

        // Trigger pairs need a body on at least one side and none shared; both sides are told.
        static void Triggers()
        {
            var now = new HashSet<(Collider, Collider)>();
            var list = Collider.all.Where(c => c.Usable).ToList();
            foreach (var t in list)
            {
                if (!t.isTrigger) continue;
                var rt = t.attachedRigidbody; var st = t.Shape; var bt = st.Bounds;
                foreach (var o in list)
                {
                    if (o == t || (o.isTrigger && o.GetInstanceID() < t.GetInstanceID())) continue;
                    var ro = o.attachedRigidbody;
                    if ((rt == null && ro == null) || rt == ro || !Collides(t, o)) continue;
                    var so = o.Shape;
                    if (bt.Intersects(so.Bounds) && Geo.Penetrate(st, so, out _, out _, out _)) now.Add((t, o));
                }
            }
            foreach (var p in now)
            {
                string m = inside.Contains(p) ? "OnTriggerStay" : "OnTriggerEnter";
                SendPair(p, m, p.Item2); SendPair((p.Item2, p.Item1), m, p.Item1);
            }
            foreach (var p in inside)
                if (!now.Contains(p) && p.Item1.Usable && p.Item2.Usable) { SendPair(p, "OnTriggerExit", p.Item2); SendPair((p.Item2, p.Item1), "OnTriggerExit", p.Item1); }
            inside = now;
        }
    }

    internal static class Geo
    {
        static Vector3 Clamp(Vector3 p, Vector3 h) => new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z));
        internal static Vector3 At(Vector3 a, Vector3 b, float t) => a + (b - a) * t;
        static Vector3 Local(Shape s, Vector3 p) => Quaternion.Inverse(s.rot) * (p - s.c);
        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a; float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        internal static Vector3 Closest(Shape s, Vector3 p)
        {
            if (s.box) return s.c + s.rot * Clamp(Local(s, p), s.half);
            var q = OnSegment(s.a, s.b, p); var d = p - q;
            return d.magnitude <= s.r ? p : q + d.normalized * s.r;
        }
        internal static void AsCapsule(Shape s, out Vector3 a, out Vector3 b, out float r)
        {
            if (!s.box) { a = s.a; b = s.b; r = s.r; return; }
            int i = s.half.x >= s.half.y && s.half.x >= s.half.z ? 0 : s.half.y >= s.half.z ? 1 : 2;
            r = Math.Max(s.half[(i + 1) % 3], s.half[(i + 2) % 3]);
            var axis = default(Vector3); axis[i] = Math.Max(0f, s.half[i] - r);
            a = s.c - s.rot * axis; b = s.c + s.rot * axis;
        }

        // Closest points of segments p1-q1 and p2-q2 (Ericson, Real-Time Collision Detection 5.1.9).
        static void SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = d1.sqrMagnitude, e = d2.sqrMagnitude, f = Vector3.Dot(d2, r), s, t;
            if (a < 1e-12f && e < 1e-12f) { c1 = p1; c2 = p2; return; }
            if (a < 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e < 1e-12f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den > 1e-12f ? Mathf.Clamp01((b * f - c * e) / den) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }

        // Segment against a box in its own frame: the distance along the segment is convex, so a golden-section search finds its minimum.
        static float SegBox(Vector3 la, Vector3 lb, Vector3 half, out Vector3 p, out Vector3 q)
        {
            float lo = 0f, hi = 1f;
            if ((lb - la).sqrMagnitude > 1e-12f)
                for (int i = 0; i < 40; i++)
                {
                    float m1 = lo + (hi - lo) * 0.381966f, m2 = lo + (hi - lo) * 0.618034f;
                    Vector3 x1 = Geo.At(la, lb, m1), x2 = Geo.At(la, lb, m2);
                    if ((x1 - Clamp(x1, half)).sqrMagnitude < (x2 - Clamp(x2, half)).sqrMagnitude) hi = m2; else lo = m1;
                }
            p = Geo.At(la, lb, (lo + hi) * 0.5f); q = Clamp(p, half);
            return (p - q).magnitude;
        }

        // Distance from the segment a-b to the shape's surface, 0 when they meet.
        internal static float Gap(Shape s, Vector3 a, Vector3 b)
        {
            if (s.box) return SegBox(Local(s, a), Local(s, b), s.half, out _, out _);
            SegSeg(a, b, s.a, s.b, out var c1, out var c2);
            return Math.Max(0f, (c1 - c2).magnitude - s.r);
        }

        // Penetration of shape a into shape b: n (unit, from b towards a) and depth move a out; point lies on b.
        internal static bool Penetrate(Shape a, Shape b, out Vector3 n, out float depth, out Vector3 point)
        {
            if (!a.box && !b.box)
            {
                SegSeg(a.a, a.b, b.a, b.b, out var c1, out var c2);
                var d = c1 - c2; float m = d.magnitude;
                depth = a.r + b.r - m;
                n = m > 1e-6f ? d / m : Vector3.up;
                point = c2 + n * b.r;
                return depth > 0f;
            }
            if (!a.box) return CapsuleBox(a, b, out n, out depth, out point);
            if (!b.box)
            {
                bool hit = CapsuleBox(b, a, out n, out depth, out point);
                n = -n;
                return hit;
            }
            return BoxBox(a, b, out n, out depth, out point);
        }

        static bool CapsuleBox(Shape cap, Shape box, out Vector3 n, out float depth, out Vector3 point)
        {
            Vector3 la = Local(box, cap.a), lb = Local(box, cap.b), h = box.half;
            float dist = SegBox(la, lb, h, out var p, out var q);
            Vector3 ln;
            if (dist > 1e-5f) { ln = (p - q) / dist; depth = cap.r - dist; }
            else
            {
                // The core is inside: leave through the nearest face, far enough to clear the deeper end.
                int i = 0; float least = float.MaxValue;
                for (int k = 0; k < 3; k++) if (h[k] - Math.Abs(p[k]) < least) { least = h[k] - Math.Abs(p[k]); i = k; }
                float sign = p[i] >= 0f ? 1f : -1f;
                ln = default; ln[i] = sign;
                depth = h[i] - Math.Min(sign * la[i], sign * lb[i]) + cap.r;
                q[i] = sign * h[i];
            }
            n = box.rot * ln; point = box.c + box.rot * q;
            return depth > 0f;
        }

        // Separating axes of two boxes; the axis of least overlap gives the push.
        static bool BoxBox(Shape a, Shape b, out Vector3 n, out float depth, out Vector3 point)
        {
            var ua = new[] { a.rot * Vector3.right, a.rot * Vector3.up, a.rot * Vector3.forward };
            var ub = new[] { b.rot * Vector3.right, b.rot * Vector3.up, b.rot * Vector3.forward };
            var axes = new List<Vector3>(ua); axes.AddRange(ub);
            foreach (var x in ua) foreach (var y in ub) axes.Add(Vector3.Cross(x, y));
            var T = b.c - a.c;
            depth = float.MaxValue; n = Vector3.up; point = b.c;
            foreach (var ax in axes)
            {
                if (ax.sqrMagnitude < 1e-8f) continue;
                var L = ax.normalized;
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++) { ra += Math.Abs(Vector3.Dot(ua[i], L)) * a.half[i]; rb += Math.Abs(Vector3.Dot(ub[i], L)) * b.half[i]; }
                float d = Vector3.Dot(T, L), overlap = ra + rb - Math.Abs(d);
                if (overlap <= 0f) return false;
                if (overlap < depth) { depth = overlap; n = d > 0f ? -L : L; }
            }
            // Contact at the corner of a that reaches deepest into b, brought onto b.
            var corner = a.c;
            for (int i = 0; i < 3; i++) corner += ua[i] * (a.half[i] * (Vector3.Dot(ua[i], n) > 0f ? -1f : 1f));
            point = Closest(b, corner);
            return true;
        }

        // Ray against a box in its frame; an origin inside gives no hit.
        static bool RayBox(Vector3 o, Vector3 d, Vector3 h, out float t, out Vector3 n)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; n = default; t = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (Math.Abs(o[i]) > h[i]) return false; continue; }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { var x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tmin) { tmin = t1; n = default; n[i] = s; }
                tmax = Math.Min(tmax, t2);
            }
            if (tmin > tmax || tmin < 0f) return false;
            t = tmin; return true;
        }

        // Ray against a capsule (a sphere when a == b); an origin inside gives no hit.
        static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = 0f;
            if ((o - OnSegment(a, b, o)).sqrMagnitude < r * r) return false;
            float best = float.PositiveInfinity;
            var ba = b - a; var oa = o - a;
            float baba = ba.sqrMagnitude;
            if (baba > 1e-12f)
            {
                float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = oa.sqrMagnitude;
                float qa = baba - bard * bard, qb = baba * rdoa - baoa * bard, qc = baba * oaoa - baoa * baoa - r * r * baba, h = qb * qb - qa * qc;
                if (qa > 1e-12f && h >= 0f)
                {
                    float x = (-qb - (float)Math.Sqrt(h)) / qa, y = baoa + x * bard;
                    if (x >= 0f && y > 0f && y < baba) best = x;
                }
            }
            foreach (var c in new[] { a, b })
            {
                var oc = o - c; float pb = Vector3.Dot(d, oc), pc = oc.sqrMagnitude - r * r, h = pb * pb - pc;
                if (h >= 0f) { float x = -pb - (float)Math.Sqrt(h); if (x >= 0f && x < best) best = x; }
            }
            t = best; return best < float.PositiveInfinity;
        }

        // A sphere of radius r moving from o along unit d against a shape: a ray against the shape grown by r
        // (a box grows into three slabs and twelve edge capsules).
        internal static bool Sweep(Shape s, Vector3 o, Vector3 d, float r, out float t, out Vector3 n)
        {
            n = default;
            if (!s.box)
            {
                if (!RayCapsule(o, d, s.a, s.b, s.r + r, out t)) return false;
                var c = o + d * t; n = (c - OnSegment(s.a, s.b, c)).normalized;
                return true;
            }
            Vector3 lo = Local(s, o), ld = Quaternion.Inverse(s.rot) * d, h = s.half;
            if (r <= 0f)
            {
                if (!RayBox(lo, ld, h, out t, out var ln)) return false;
                n = s.rot * ln; return true;
            }
            t = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                var g = h; g[i] += r;
                if (RayBox(lo, ld, g, out float x, out _) && x < t) t = x;
                for (int sj = -1; sj <= 1; sj += 2)
                    for (int sk = -1; sk <= 1; sk += 2)
                    {
                        int j = (i + 1) % 3, k = (i + 2) % 3;
                        Vector3 e1 = default; e1[i] = -h[i]; e1[j] = sj * h[j]; e1[k] = sk * h[k];
                        var e2 = e1; e2[i] = h[i];
                        if (RayCapsule(lo, ld, e1, e2, r, out x) && x < t) t = x;
                    }
            }
            if (float.IsPositiveInfinity(t)) return false;
            var hitLocal = lo + ld * t;
            n = s.rot * (hitLocal - Clamp(hitLocal, h)).normalized;
            return true;
        }
    }
}
