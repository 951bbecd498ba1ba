using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// A town building that troops can be sent into. It measures its bounds, takes its capacity from
    /// its footprint and lays out seats along its front (every other one upstairs in tall buildings)
    /// and a door spot on the NavMesh.
    /// </summary>
    public sealed class TownHold : MonoBehaviour
    {
        static readonly List<TownHold> _all = new List<TownHold>();
        /// <summary>
        /// The list is sorted lazily, and every add or remove clears this flag.
        /// </summary>
        static bool _sorted;

        Vector3[] _seats;
        Vector3 _door;
        Bounds _bounds;

        internal static void ResetStatics()
        {
            _all.Clear();
            _sorted = false;
        }

        /// <summary>All holds in a stable order (by name, then by position); destroyed ones are dropped.</summary>
        public static IReadOnlyList<TownHold> All
        {
            get
            {
                if (!_sorted)
                {
                    _all.RemoveAll(h => h == null);
                    _all.Sort((a, b) =>
                    {
                        // Sorts by ordinal name, then x, then z. Holds equal in all three compare
                        // equal, and List.Sort may leave them in either order.
                        int byName = string.CompareOrdinal(a.name, b.name);
                        if (byName != 0) return byName;
                        var pa = a.transform.position; var pb = b.transform.position;
                        return pa.x == pb.x ? pa.z.CompareTo(pb.z) : pa.x.CompareTo(pb.x);
                    });
                    _sorted = true;
                }
                return _all;
            }
        }
        /// <summary>Its place in All; -1 if it is not there.</summary>
        public int Index { get { var all = All; for (int i = 0; i < all.Count; i++) if (all[i] == this) return i; return -1; } }
        /// <summary>The building at a place, or null if the index is out of range.</summary>
        public static TownHold ByIndex(int i) => (i < 0 || i >= All.Count) ? null : All[i];

        /// <summary>The hold a collider belongs to, or null.</summary>
        public static TownHold Of(Collider c) => c == null ? null : c.GetComponentInParent<TownHold>();

        [Tooltip("Shown in toasts (English key).")]
        public string DisplayName = "Old building";

        [Tooltip("Direction the front faces (towards the street). Zero = towards the valley centre line (z = 0).")]
        public Vector3 Front = Vector3.zero;

        [Range(1, 6)]
        public int Capacity = 4;

        /// <summary>Occupancy state, sized by Capacity.</summary>
        public TownHoldState State { get; private set; }

        /// <summary>The world-space top of the building, from its renderers' bounds.</summary>
        public float Top
        {
            get
            {
                if (_seats == null) BuildSeats();
                return _bounds.max.y;
            }
        }

        /// <summary>The capacity follows the footprint of the building's renderers.</summary>
        void Awake()
        {
            // The footprint decides capacity, overriding the inspector value.
            MeasureBounds();
            float footprint = _bounds.size.x * _bounds.size.z;
            Capacity = TownHoldRules.CapacityFor(footprint);
            State = new TownHoldState(Capacity);
        }

        void MeasureBounds()
        {
            var b = new Bounds(transform.position, Vector3.one);
            bool any = false;
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                // The first renderer replaces the 1 m placeholder so it does not pad the box; with
                // no renderers, the placeholder stays.
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            _bounds = b;
        }

        /// <summary>The spot on the NavMesh in front of the building's front side.</summary>
        public Vector3 Door
        {
            get
            {
                if (_seats == null) BuildSeats();
                return _door;
            }
        }

        void OnEnable()
        {
            if (!_all.Contains(this)) { _all.Add(this); _sorted = false; }
        }
        void OnDisable()
        {
            _all.Remove(this);
            _sorted = false;
        }

        /// <summary>The seat at an index, clamped to the seats there are.</summary>
        public Vector3 Seat(int i)
        {
            if (_seats == null) BuildSeats();
            // Out-of-range indexes reuse the first or last seat.
            return _seats[Mathf.Clamp(i, 0, _seats.Length - 1)];
        }

        /// <summary>The horizontal direction the front faces. Zero Front: towards the valley centre line (z = 0); failing that, the building's own forward.</summary>
        public Vector3 FrontDirection
        {
            get
            {
                Vector3 dir = Front;
                // At z = 12, dir becomes (0,0,−1). A building on z = 0 falls back to its own
                // forward.
                if (dir.sqrMagnitude < 0.01f) dir = new Vector3(0f, 0f, -transform.position.z);
                dir.y = 0f;
                return dir.sqrMagnitude > 0.01f ? dir.normalized : transform.forward;
            }
        }

        void BuildSeats()
        {
            // Awake normally measures the bounds; this covers a call that comes first.
            if (_bounds.size == Vector3.zero) MeasureBounds();
            var b = _bounds;
            Vector3 dir = FrontDirection;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // How far the bounds reach along the front and the side directions.
            float frontReach = Mathf.Abs(Vector3.Dot(b.extents, new Vector3(Mathf.Abs(dir.x), 0f, Mathf.Abs(dir.z))));
            float sideReach = Mathf.Abs(Vector3.Dot(b.extents, new Vector3(Mathf.Abs(side.x), 0f, Mathf.Abs(side.z))));
            var ground = new Vector3(b.center.x, 0f, b.center.z);
            _seats = new Vector3[Mathf.Max(1, Capacity)];
            bool twoFloors = b.size.y > 6.5f;
            for (int i = 0; i < _seats.Length; i++)
            {
                // Seats span the middle half of the front; 4 seats sit at t = −0.5, −1/6, 1/6 and
                // 0.5 of sideReach.
                float t = _seats.Length == 1 ? 0f : Mathf.Lerp(-0.5f, 0.5f, i / (float)(_seats.Length - 1));
                Vector3 spot = ground + dir * (frontReach + 0.6f) + side * (sideReach * t);
                spot = GameMap.OnGround(spot);
                // In buildings taller than 6.5 m, odd seats are lifted 3.1 m.
                if (twoFloors && i % 2 == 1) spot.y += 3.1f;   // Every other seat on the upper floor.
                _seats[i] = spot;
            }
            // The door is 1.6 m out, 1 m past the seats, and snapped to the NavMesh within 6 m.
            _door = GameMap.OnNav(ground + dir * (frontReach + 1.6f), 6f);
        }
    }
}
