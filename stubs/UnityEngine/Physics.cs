// Stand-in for Unity's physics queries (UnityEngine.Physics, Collider and its shapes, CharacterController, RaycastHit): real ray and overlap maths against the live colliders, no dynamics.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Answers raycast, linecast, overlap and capsule-check queries by testing each enabled
    /// collider on an active object directly, using closest-point, slab and separating-axis maths
    /// on oriented boxes, spheres and capsules. Colliders add themselves to a shared static list
    /// when enabled and leave it when disabled. Every query filters that list by layer and trigger
    /// flag at call time and reads transforms as they are at that moment. There are no rigidbodies,
    /// forces, contacts or trigger messages, and a character controller moves only through its Move
    /// call.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        /// <summary>
        /// Queries treat UseGlobal the same as Collide. That matches Unity only while its global
        /// queriesHitTriggers setting is on, which is its default; there is no such setting here.
        /// </summary>
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    // Unity 6 name of the collider surface material; only its name is read.
    public class PhysicsMaterial : Object
    {
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        /// <summary>
        /// Carries only point, normal, distance and collider. Unity's hit also exposes transform,
        /// rigidbody, triangle and texture-coordinate data, which this stub lacks.
        /// </summary>
        public Collider collider { get; internal set; }
    }

    // An oriented box in world space: centre, three unit axes and half sizes along them.
    internal struct Obb
    {
        public Vector3 Center, X, Y, Z, Half;

        public static Obb Of(Transform t, Vector3 localCenter, Vector3 size)
        {
            Quaternion r = t.rotation;
            Vector3 s = t.lossyScale;
            return new Obb
            {
                Center = t.TransformPoint(localCenter),
                X = r * new Vector3(1f, 0f, 0f),
                Y = r * new Vector3(0f, 1f, 0f),
                Z = r * new Vector3(0f, 0f, 1f),
                Half = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f,
            };
        }

        public static Obb Of(Vector3 center, Vector3 half, Quaternion r)
        {
            return new Obb
            {
                Center = center,
                X = r * new Vector3(1f, 0f, 0f),
                Y = r * new Vector3(0f, 1f, 0f),
                Z = r * new Vector3(0f, 0f, 1f),
                Half = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)),
            };
        }

        public Vector3 Axis(int i) => i == 0 ? X : i == 1 ? Y : Z;

        public float HalfOf(int i) => i == 0 ? Half.x : i == 1 ? Half.y : Half.z;

        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 d = p - Center, q = Center;
            for (int i = 0; i < 3; i++)
            {
                float h = HalfOf(i);
                q += Axis(i) * Math.Clamp(Vector3.Dot(d, Axis(i)), -h, h);
            }
            return q;
        }

        public Vector3 Corner(int i)
        {
            return Center + X * ((i & 1) != 0 ? Half.x : -Half.x) + Y * ((i & 2) != 0 ? Half.y : -Half.y)
                + Z * ((i & 4) != 0 ? Half.z : -Half.z);
        }

        public Bounds WorldBounds()
        {
            Vector3 e = new Vector3(
                Math.Abs(X.x) * Half.x + Math.Abs(Y.x) * Half.y + Math.Abs(Z.x) * Half.z,
                Math.Abs(X.y) * Half.x + Math.Abs(Y.y) * Half.y + Math.Abs(Z.y) * Half.z,
                Math.Abs(X.z) * Half.x + Math.Abs(Y.z) * Half.y + Math.Abs(Z.z) * Half.z);
            return new Bounds(Center, e * 2f);
        }

        // Slab test in the box's own axes; a ray starting inside does not hit, as in Unity.
        public bool Raycast(Vector3 o, Vector3 d, float maxDist, out float hitT, out Vector3 normal)
        {
            hitT = 0f;
            normal = Vector3.zero;
            Vector3 rel = o - Center;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            Vector3 nMin = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                Vector3 a = Axis(i);
                float h = HalfOf(i), e = Vector3.Dot(rel, a), f = Vector3.Dot(d, a);
                if (Math.Abs(f) < 1e-9f)
                {
                    if (e < -h || e > h) return false;
                    continue;
                }
                float t1 = (-h - e) / f, t2 = (h - e) / f;
                Vector3 n1 = -a;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    n1 = a;
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    nMin = n1;
                }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            if (tMin < 0f || tMin > maxDist) return false;
            hitT = tMin;
            normal = nMin;
            return true;
        }

        // Separating-axis test between two oriented boxes (15 axes).
        public bool Overlaps(Obb b)
        {
            Vector3 t = b.Center - Center;
            for (int i = 0; i < 3; i++)
            {
                if (Separated(Axis(i), b, t)) return false;
                if (Separated(b.Axis(i), b, t)) return false;
            }
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    Vector3 ax = Vector3.Cross(Axis(i), b.Axis(j));
                    if (ax.sqrMagnitude < 1e-8f) continue;
                    if (Separated(ax, b, t)) return false;
                }
            return true;
        }

        float Radius(Vector3 axis) =>
            Math.Abs(Vector3.Dot(X, axis)) * Half.x + Math.Abs(Vector3.Dot(Y, axis)) * Half.y + Math.Abs(Vector3.Dot(Z, axis)) * Half.z;

        bool Separated(Vector3 axis, Obb b, Vector3 t) => Math.Abs(Vector3.Dot(t, axis)) > Radius(axis) + b.Radius(axis);
    }

    internal static class Geo
    {
        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            float t = Math.Clamp(Vector3.Dot(p - a, ab) / len2, 0f, 1f);
            return a + ab * t;
        }

        public static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, float maxDist, out float hitT, out Vector3 normal)
        {
            hitT = 0f;
            normal = Vector3.zero;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = m.sqrMagnitude - r * r;
            if (cc <= 0f) return false;   // starts inside
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            float t = -b - MathF.Sqrt(disc);
            if (t < 0f || t > maxDist) return false;
            hitT = t;
            normal = (o + d * t - c).normalized;
            return true;
        }

        // Ray against a capsule: the infinite cylinder clipped to the segment, plus both end spheres.
        public static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, float maxDist, out float hitT, out Vector3 normal)
        {
            hitT = 0f;
            normal = Vector3.zero;
            if ((ClosestOnSegment(a, b, o) - o).sqrMagnitude <= r * r) return false;   // starts inside
            float best = float.PositiveInfinity;
            Vector3 bestN = Vector3.zero;
            if (RaySphere(o, d, a, r, maxDist, out float ta, out Vector3 na) && ta < best)
            {
                best = ta;
                bestN = na;
            }
            if (RaySphere(o, d, b, r, maxDist, out float tb, out Vector3 nb) && tb < best)
            {
                best = tb;
                bestN = nb;
            }
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = ab / len;
                Vector3 m = o - a;
                Vector3 dp = d - u * Vector3.Dot(d, u), mp = m - u * Vector3.Dot(m, u);
                float qa = dp.sqrMagnitude, qb = Vector3.Dot(mp, dp), qc = mp.sqrMagnitude - r * r;
                float disc = qb * qb - qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float t = (-qb - MathF.Sqrt(disc)) / qa;
                    if (t >= 0f && t <= maxDist && t < best)
                    {
                        Vector3 p = o + d * t;
                        float s = Vector3.Dot(p - a, u);
                        if (s >= 0f && s <= len)
                        {
                            best = t;
                            bestN = (p - (a + u * s)).normalized;
                        }
                    }
                }
            }
            if (float.IsPositiveInfinity(best)) return false;
            hitT = best;
            normal = bestN;
            return true;
        }

        // Smallest distance from a segment to a shape given by its closest-point function:
        // coarse samples, then a ternary refinement around the best one (exact for convex shapes).
        public static float SegmentDistance(Vector3 a, Vector3 b, Func<Vector3, Vector3> closest)
        {
            const int Samples = 8;
            float bestT = 0f, best = float.PositiveInfinity;
            for (int i = 0; i <= Samples; i++)
            {
                float t = i / (float)Samples;
                float d = Dist(a, b, t, closest);
                if (d < best)
                {
                    best = d;
                    bestT = t;
                }
            }
            float lo = Math.Max(0f, bestT - 1f / Samples), hi = Math.Min(1f, bestT + 1f / Samples);
            for (int k = 0; k < 40; k++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Dist(a, b, m1, closest) < Dist(a, b, m2, closest)) hi = m2;
                else lo = m1;
            }
            return Math.Min(best, Dist(a, b, (lo + hi) * 0.5f, closest));
        }

        static float Dist(Vector3 a, Vector3 b, float t, Func<Vector3, Vector3> closest)
        {
            Vector3 p = a + (b - a) * t;
            return (closest(p) - p).magnitude;
        }

        public static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
    }

    // Base of every collider; colliders register themselves while enabled so queries see the live set.
    public abstract class Collider : Behaviour
    {
        static readonly List<Collider> _live = new List<Collider>();

        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;

        /// <summary>
        /// Computed from the shape even when the collider is disabled or its object is inactive,
        /// whereas Unity returns empty bounds in that case.
        /// </summary>
        public Bounds bounds => WorldBounds();

        public Vector3 ClosestPoint(Vector3 position) => NearestPoint(position);

        void OnEnable()
        {
            if (!_live.Contains(this)) _live.Add(this);
        }

        void OnDisable()
        {
            _live.Remove(this);
        }

        // The colliders a query may see now (enabled, on an active object, not destroyed).
        internal static List<Collider> Live()
        {
            var list = new List<Collider>(_live.Count);
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                Collider c = _live[i];
                if (c == null)
                {
                    _live.RemoveAt(i);
                    continue;
                }
                if (c.isActiveAndEnabled) list.Add(c);
            }
            list.Reverse();
            return list;
        }

        internal abstract Bounds WorldBounds();

        // Closest point on or inside the shape; the point itself when it is inside.
        internal abstract Vector3 NearestPoint(Vector3 p);

        // Ray with a unit direction; no hit when the ray starts inside the shape.
        internal abstract bool RaycastShape(Vector3 o, Vector3 d, float maxDist, out float t, out Vector3 normal);

        internal virtual bool OverlapsSphere(Vector3 c, float r) => (NearestPoint(c) - c).sqrMagnitude <= r * r;

        internal virtual bool OverlapsCapsule(Vector3 a, Vector3 b, float r) => Geo.SegmentDistance(a, b, NearestPoint) <= r;

        internal abstract bool OverlapsBox(Obb box);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);

        internal Obb Box => Obb.Of(transform, center, size);

        internal override Bounds WorldBounds() => Box.WorldBounds();

        internal override Vector3 NearestPoint(Vector3 p) => Box.ClosestPoint(p);

        internal override bool RaycastShape(Vector3 o, Vector3 d, float maxDist, out float t, out Vector3 normal) =>
            Box.Raycast(o, d, maxDist, out t, out normal);

        internal override bool OverlapsBox(Obb box) => Box.Overlaps(box);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);

        internal float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        internal override Bounds WorldBounds() => new Bounds(WorldCenter, Vector3.one * (WorldRadius * 2f));

        internal override Vector3 NearestPoint(Vector3 p)
        {
            Vector3 c = WorldCenter, d = p - c;
            float r = WorldRadius;
            return d.sqrMagnitude <= r * r ? p : c + d.normalized * r;
        }

        internal override bool RaycastShape(Vector3 o, Vector3 d, float maxDist, out float t, out Vector3 normal) =>
            Geo.RaySphere(o, d, WorldCenter, WorldRadius, maxDist, out t, out normal);

        internal override bool OverlapsBox(Obb box)
        {
            Vector3 c = WorldCenter;
            float r = WorldRadius;
            return (box.ClosestPoint(c) - c).sqrMagnitude <= r * r;
        }
    }

    // The capsule both the capsule collider and the character controller are: a segment with a radius.
    public abstract class CapsuleShape : Collider
    {
        internal abstract void Segment(out Vector3 a, out Vector3 b, out float r);

        internal override Bounds WorldBounds()
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            var box = new Bounds(a, Vector3.one * (r * 2f));
            box.Encapsulate(new Bounds(b, Vector3.one * (r * 2f)));
            return box;
        }

        internal override Vector3 NearestPoint(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 q = Geo.ClosestOnSegment(a, b, p), d = p - q;
            return d.sqrMagnitude <= r * r ? p : q + d.normalized * r;
        }

        internal override bool RaycastShape(Vector3 o, Vector3 d, float maxDist, out float t, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Geo.RayCapsule(o, d, a, b, r, maxDist, out t, out normal);
        }

        internal override bool OverlapsBox(Obb box)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Geo.SegmentDistance(a, b, box.ClosestPoint) <= r;
        }
    }

    /// <summary>
    /// Derives from the shared capsule base here, whereas Unity's CapsuleCollider and
    /// CharacterController each derive from Collider directly.
    /// </summary>
    public class CapsuleCollider : CapsuleShape
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;   // 0 = X, 1 = Y, 2 = Z axis of the transform

        // World segment and radius, scaled as Unity does: height by the axis scale, radius by the largest other one.
        internal override void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            Vector3 axisLocal = direction == 0 ? new Vector3(1f, 0f, 0f) : direction == 2 ? new Vector3(0f, 0f, 1f) : new Vector3(0f, 1f, 0f);
            float along = direction == 0 ? Math.Abs(s.x) : direction == 2 ? Math.Abs(s.z) : Math.Abs(s.y);
            float across = direction == 0 ? Geo.MaxAbs(s.y, s.z) : direction == 2 ? Geo.MaxAbs(s.x, s.y) : Geo.MaxAbs(s.x, s.z);
            r = Math.Abs(radius) * across;
            float half = Math.Max(Math.Abs(height) * along * 0.5f - r, 0f);
            Vector3 c = transform.TransformPoint(center), axis = transform.rotation * axisLocal;
            a = c - axis * half;
            b = c + axis * half;
        }

    }

    // An upright capsule that moves only when told (Move), slides down onto the ground under it.
    public class CharacterController : CapsuleShape
    {
        public float height = 2f;
        public float radius = 0.5f;
        public Vector3 center;
        public float stepOffset = 0.3f;

        bool _grounded;
        Vector3 _velocity;

        public bool isGrounded => _grounded;

        public Vector3 velocity => _velocity;

        internal override void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            r = Math.Abs(radius) * Geo.MaxAbs(s.x, s.z);
            float half = Math.Max(Math.Abs(height * s.y) * 0.5f - r, 0f);
            Vector3 c = transform.TransformPoint(center);
            a = c - new Vector3(0f, half, 0f);
            b = c + new Vector3(0f, half, 0f);
        }

        // Moves by the motion, then puts the feet on the highest ground found below (within the step height).
        public void Move(Vector3 motion)
        {
            Transform t = transform;
            Vector3 from = t.position;
            Vector3 to = from + motion;
            Segment(out Vector3 a, out _, out float r);
            float feetOffset = a.y - r - from.y;   // feet relative to the pivot
            float oldFeet = from.y + feetOffset, newFeet = to.y + feetOffset;
            float top = Math.Max(oldFeet, newFeet) + Math.Max(stepOffset, 0.01f);
            _grounded = false;
            if (GroundBelow(new Vector3(to.x, top, to.z), out float groundY) && newFeet <= groundY + 0.01f)
            {
                to.y = groundY - feetOffset;
                _grounded = true;
            }
            t.position = to;
            float dt = Time.deltaTime;
            _velocity = dt > 0f ? (to - from) / dt : Vector3.zero;
        }

        // The first solid surface straight below a point, ignoring this body's own hierarchy.
        bool GroundBelow(Vector3 top, out float y)
        {
            y = 0f;
            float best = float.PositiveInfinity;
            Transform self = transform;
            foreach (RaycastHit h in Physics.RaycastAll(top, Vector3.down, 1000f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (h.collider.transform.IsChildOf(self) || h.distance >= best) continue;
                best = h.distance;
                y = h.point.y;
            }
            return !float.IsPositiveInfinity(best);
        }

    }

    public static class Physics
    {
        public const int AllLayers = -1;
        const int DefaultRaycastLayers = ~(1 << 2);   // everything but the "Ignore Raycast" layer

        static bool Passes(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (c.isTrigger && q == QueryTriggerInteraction.Ignore) return false;
            return (layerMask & (1 << c.gameObject.layer)) != 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits.ToArray();
            Vector3 d = direction.normalized;
            foreach (Collider c in Collider.Live())
            {
                if (!Passes(c, layerMask, queryTriggerInteraction)) continue;
                if (c.RaycastShape(origin, d, maxDistance, out float t, out Vector3 n))
                    hits.Add(new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c });
            }
            // Hits come back sorted nearest first here. Unity's RaycastAll returns hits in no set
            // order, so callers that depend on this order will behave differently there.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = all.Length > 0 ? all[0] : default;
            return all.Length > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider c in Collider.Live())
                if (Passes(c, layerMask, queryTriggerInteraction) && c.OverlapsSphere(position, radius)) found.Add(c);
            return found.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] all = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Obb box = Obb.Of(center, halfExtents, orientation);
            var found = new List<Collider>();
            foreach (Collider c in Collider.Live())
                if (Passes(c, layerMask, queryTriggerInteraction) && c.OverlapsBox(box)) found.Add(c);
            return found.ToArray();
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in Collider.Live())
                if (Passes(c, layerMask, queryTriggerInteraction) && c.OverlapsCapsule(start, end, radius)) return true;
            return false;
        }

        // Queries read transforms live, so there is nothing to push.
        public static void SyncTransforms()
        {
        }
    }
}
