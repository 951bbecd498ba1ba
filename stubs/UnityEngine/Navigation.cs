// Stand-in for Unity's navigation (UnityEngine.AI NavMesh/NavMeshAgent/NavMeshPath/NavMeshObstacle and Unity.AI.Navigation NavMeshSurface): open ground with straight paths, agents that really walk.
using System;
using UnityEngine;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathPartial = 1,
        PathInvalid = 2,
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public class NavMeshData : Object
    {
    }

    public sealed class NavMeshPath
    {
        Vector3[] _corners = new Vector3[0];

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        internal void Set(Vector3[] corners, NavMeshPathStatus s)
        {
            _corners = corners;
            status = s;
        }

        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = Math.Min(results.Length, _corners.Length);
            Array.Copy(_corners, results, n);
            return n;
        }
    }

    // Kept as state: the open-ground navigation here carves nothing.
    public class NavMeshObstacle : Behaviour
    {
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // Walkable ground near p: the terrain under it, else the solid, upward-facing surface straight
        // above or below it closest in height (bodies that move themselves are not ground).
        internal static bool GroundNear(Vector3 p, float reach, Transform self, out float y, out Vector3 normal)
        {
            y = p.y;
            normal = Vector3.up;
            Terrain t = Terrain.Under(p);
            if (t != null)
            {
                y = t.transform.position.y + t.SampleHeight(p);
                TerrainCollider tc = t.GetComponent<TerrainCollider>();
                if (tc != null && tc.terrainData != null) normal = tc.Normal(p.x, p.z);
                return Math.Abs(y - p.y) <= reach;
            }
            float best = float.PositiveInfinity;
            Vector3 top = new Vector3(p.x, p.y + reach, p.z);
            foreach (RaycastHit h in Physics.RaycastAll(top, Vector3.down, reach * 2f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (h.normal.y < 0.7f) continue;   // steeper than the default 45-degree walkable slope
                Transform ht = h.collider.transform;
                if (self != null && ht.IsChildOf(self)) continue;
                if (h.collider is CharacterController || h.collider.GetComponentInParent<NavMeshAgent>() != null
                    || h.collider.GetComponentInParent<CharacterController>() != null)
                    continue;
                float dy = Math.Abs(h.point.y - p.y);
                if (dy >= best) continue;
                best = dy;
                y = h.point.y;
                normal = h.normal;
            }
            return !float.IsPositiveInfinity(best);
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (!GroundNear(sourcePosition, maxDistance, null, out float y, out Vector3 n)) return false;
            hit = new NavMeshHit
            {
                position = new Vector3(sourcePosition.x, y, sourcePosition.z),
                normal = n,
                distance = Math.Abs(y - sourcePosition.y),
                hit = true,
            };
            return true;
        }

        // Open ground has no edges, so the way is always clear: no hit, ending at the target.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit
            {
                position = targetPosition,
                normal = Vector3.zero,
                distance = (targetPosition - sourcePosition).magnitude,
                hit = false,
            };
            return false;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // The path is always two corners, straight from source to target, and marked complete,
            // whatever the ground or area mask. Unity instead searches the baked NavMesh, and can
            // report a partial path, an invalid path or false.
            path.Set(new[] { sourcePosition, targetPosition }, NavMeshPathStatus.PathComplete);
            return true;
        }
    }

    // Walks straight at its destination on the ground, at its speed, braking to stop at stoppingDistance.
    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public float angularSpeed = 120f;
        public float acceleration = 8f;
        public float stoppingDistance;
        public bool updateRotation = true;

        Vector3 _destination;
        bool _hasPath;
        bool _stopped;
        Vector3 _velocity;

        public bool isStopped
        {
            get => _stopped;
            set
            {
                _stopped = value;
                if (value) _velocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Here this is true whenever the agent is active and enabled. Unity checks whether the
        /// agent actually stands on a NavMesh.
        /// </summary>
        public bool isOnNavMesh => isActiveAndEnabled;

        /// <summary>
        /// This is always false here, because the destination is taken at once. In Unity it is true
        /// while a path is still being computed.
        /// </summary>
        public bool pathPending => false;

        public bool hasPath => _hasPath;

        public Vector3 velocity => _velocity;

        public Vector3 destination
        {
            get => _hasPath ? _destination : transform.position;
            set => SetDestination(value);
        }

        // Flat distance left to the destination; 0 without a path.
        public float remainingDistance
        {
            get
            {
                if (!_hasPath) return 0f;
                Vector3 d = _destination - transform.position;
                d.y = 0f;
                return d.magnitude;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isActiveAndEnabled) return false;
            _destination = target;
            _hasPath = true;
            return true;
        }

        public void ResetPath()
        {
            _hasPath = false;
            _velocity = Vector3.zero;
        }

        public bool Warp(Vector3 newPosition)
        {
            // The agent is moved to the exact point and true is returned, with no snap to the
            // ground. Unity places the agent on the nearest NavMesh point and returns false when
            // there is none.
            transform.position = newPosition;
            ResetPath();
            return true;
        }

        public void Move(Vector3 offset)
        {
            // Only the terrain height is applied here. Unity keeps the moved agent constrained to
            // the NavMesh.
            Vector3 p = transform.position + offset;
            transform.position = OnGround(p);
        }

        void OnDisable()
        {
            ResetPath();
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (!_hasPath || _stopped || dt <= 0f)
            {
                if (!_hasPath || _stopped) _velocity = Vector3.zero;
                return;
            }
            Vector3 pos = transform.position;
            Vector3 to = _destination - pos;
            to.y = 0f;
            float dist = to.magnitude;
            float room = dist - stoppingDistance;
            if (room <= 0.001f)
            {
                _velocity = Vector3.zero;
                if (dist < 0.01f) _hasPath = false;
                return;
            }
            Vector3 dir = to / dist;
            // Speed up at the acceleration, slow down in time to stop at the stopping distance.
            float accel = Math.Max(acceleration, 0.01f);
            float want = Math.Min(speed, MathF.Sqrt(2f * accel * room));
            float now = _velocity.magnitude;
            float next = now < want ? Math.Min(want, now + accel * dt) : want;
            float step = Math.Min(next * dt, room);
            Vector3 moved = OnGround(pos + dir * step);
            transform.position = moved;
            _velocity = dir * next;
            if (updateRotation && step > 0f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir), angularSpeed * dt);
            if (stoppingDistance <= 0f && step >= room) _hasPath = false;
        }

        // y from the terrain under it if there is one, else unchanged.
        Vector3 OnGround(Vector3 p)
        {
            Terrain t = Terrain.Under(p);
            if (t != null) p.y = t.transform.position.y + t.SampleHeight(p);
            return p;
        }
    }
}

namespace Unity.AI.Navigation
{
    using UnityEngine.AI;

    public class NavMeshSurface : MonoBehaviour
    {
        public NavMeshData navMeshData;

        // Open ground needs no bake; the data marks the surface as built.
        public void BuildNavMesh()
        {
            navMeshData = new NavMeshData();
        }
    }
}
